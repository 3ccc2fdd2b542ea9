using System.Reflection;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    // What the populators call that Avalonia's XAML compiler would have generated. Nested here so
    // the compiler's own CompiledAvaloniaXaml types of the same names do not clash with them.
    public partial class AuthoringStylesPopulator
    {
        /// <summary>The service context a populator hands to markup extensions.</summary>
        private static class XamlIlContext
        {
            public sealed class Context<T> : IServiceProvider, IProvideValueTarget, IRootObjectProvider,
                IAvaloniaXamlIlParentStackProvider, IUriContext
            {
                private readonly IServiceProvider _parent;
                private readonly object[] _statics;
                private readonly List<object> _parents = new();

                public Context(IServiceProvider parent, object[] statics, string baseUri)
                {
                    _parent = parent;
                    _statics = statics;
                    BaseUri = new Uri(baseUri);
                }

                public T RootObject { get; set; }
                public object IntermediateRoot { get; set; }
                public object? ProvideTargetProperty { get; set; }
                public NameScope AvaloniaNameScope { get; } = new();
                public Uri BaseUri { get; set; }

                public void PushParent(object parent) => _parents.Add(parent);

                public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

                /// <summary>Innermost first, then the outer provider's.</summary>
                public IEnumerable<object> Parents => Enumerable.Reverse(_parents)
                    .Concat((_parent?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)?.Parents ?? []);

                object IProvideValueTarget.TargetObject => _parents[^1];
                object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;
                object IRootObjectProvider.RootObject => RootObject!;
                object IRootObjectProvider.IntermediateRootObject => IntermediateRoot;

                public object? GetService(Type serviceType)
                    => serviceType.IsInstanceOfType(this) ? this
                        : _statics.FirstOrDefault(serviceType.IsInstanceOfType) ?? _parent?.GetService(serviceType);
            }
        }

        /// <summary>Property infos the populators name as a markup extension's target.</summary>
        private static class XamlIlHelpers
        {
            public static PropertyInfo SetterValueInfo() => typeof(Setter).GetProperty(nameof(Setter.Value))!;
        }

        /// <summary>The XML namespaces the populators resolve at run time: none.</summary>
        private sealed class NamespaceInfoProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static readonly NamespaceInfoProvider Singleton = new();

            public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; }
                = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
        }

        /// <summary>Deferred builders of the tape resources (Resources/Components/Tape.axaml).</summary>
        private static class XamlClosure_8
        {
            /// <summary>brush.tape.ruling: a faint rule that reads on light and dark paper.</summary>
            public static object Build_1(IServiceProvider serviceProvider) => new SolidColorBrush(Color.Parse("#0F000000"));

            /// <summary>brush.tape.perforation: the darker strip of the tape's torn edge.</summary>
            public static object Build_2(IServiceProvider serviceProvider) => new SolidColorBrush(Color.Parse("#26000000"));
        }
    }
}
