/*
 * Routes the numbered builders of XamlClosure_14 to the named builders in
 * EngineerMatrixViewBuilders. It also gives the property info objects through which the cell and
 * operation bindings read the view models, and, for cell text, write to them. Neither class holds
 * any state.
 */
using Avalonia.Data;
using Avalonia.Data.Core;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView
{
    /// <summary>
    /// The deferred builders the code-built tree (EngineerMatrixView.Tree.cs) names as Avalonia's XAML compiler numbered
    /// them, pointed at the hand-kept builders: the editor template, each operation group's panel
    /// and button, and the result cards.
    /// </summary>
    private static class XamlClosure_14
    {
        public static object Build_1(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildMatrixRoot(sp);
        public static object Build_4(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildWrapPanel(sp);
        public static object Build_5(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildTopButton(sp);
        public static object Build_6(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildRowPanelOne(sp);
        /// <summary>
        /// Build_7, 9, 11 and 13 all map to BuildTopButtonScoped, each one following one of the
        /// four row panel builders.
        /// </summary>
        public static object Build_7(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildTopButtonScoped(sp);
        public static object Build_8(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildRowPanelTwo(sp);
        public static object Build_9(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildTopButtonScoped(sp);
        public static object Build_10(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildRowPanelThree(sp);
        public static object Build_11(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildTopButtonScoped(sp);
        public static object Build_12(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildRowPanelFour(sp);
        public static object Build_13(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildTopButtonScoped(sp);
        public static object Build_14(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildWrapPanelScoped(sp);
        public static object Build_15(IServiceProvider sp) => EngineerMatrixViewBuilders.BuildViewTree(sp);
    }

    /// <summary>The properties the compiled bindings of the cell and operation builders (EngineerMatrixView.OperationGroups.cs) name.</summary>
    private static class XamlIlHelpers
    {
        /// <summary>
        /// The only info here with a setter, so cell text is the one value a binding can write back
        /// to its view model.
        /// </summary>
        public static IPropertyInfo MatrixCellTextInfo() => Info<MatrixCellViewModel, string>(nameof(MatrixCellViewModel.Text), c => c.Text, (c, v) => c.Text = v);
        public static IPropertyInfo MatrixOperationLabelInfo() => Info<MatrixOperation, string>(nameof(MatrixOperation.Label), o => o.Label);
        public static IPropertyInfo MatrixOperationIsEnabledInfo() => Info<MatrixOperation, bool>(nameof(MatrixOperation.IsEnabled), o => o.IsEnabled);
        public static IPropertyInfo MatrixOperationUnavailableNoteInfo() => Info<MatrixOperation, string?>(nameof(MatrixOperation.UnavailableNote), o => o.UnavailableNote);
        /// <summary>
        /// Named by a string and typed as object, so the binding gets the command without its
        /// command type.
        /// </summary>
        public static IPropertyInfo EngineerMatrixRunOperationCommandInfo() => Info<EngineerMatrixViewModel, object>("RunOperationCommand", m => m.RunOperationCommand);

        /// <summary>
        /// Wraps typed accessors for the object-based ClrPropertyInfo. The owner is cast to TOwner,
        /// so an object of another type throws InvalidCastException, and a missing setter leaves
        /// the property read-only.
        /// </summary>
        private static IPropertyInfo Info<TOwner, TValue>(string name, Func<TOwner, TValue> get, Action<TOwner, TValue>? set = null) =>
            new ClrPropertyInfo(name, o => get((TOwner)o), set is null ? null : (o, v) => set((TOwner)o, (TValue)v!), typeof(TValue));
    }
}
