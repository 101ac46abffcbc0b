/*
 * Returns the value of a one-way binding to the entry named by key in the indexer of L.Instance.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CysaTia.Windows;

[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + key + "]") { Source = L.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}
