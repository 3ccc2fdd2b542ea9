/*
 * Lists the six statistics tabs, from List through Dist, in declared order.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;
public enum StatTab { List, Calc, Graph, Test, Intr, Dist }
