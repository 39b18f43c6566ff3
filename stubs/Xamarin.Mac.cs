// Stands in for Xamarin.Mac, the macOS bindings, which do not exist off macOS.
// Export.cs imports AppKit and Foundation and uses none of their types: two empty namespaces.
namespace AppKit
{
}

namespace Foundation
{
}
