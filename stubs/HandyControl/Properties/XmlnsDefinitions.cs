// Compile-only stand-in for HandyControl (not served): the XAML namespace that the clients' views import, mapped to the
// CLR namespaces whose types they name in XAML.
using System.Windows.Markup;

[assembly: XmlnsPrefix("https://handyorg.github.io/handycontrol", "hc")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
