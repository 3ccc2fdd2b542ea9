/*
 * Lists three distribution forms, Pd, Cd and Inverse, in declared order.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;
public enum DistForm { Pd, Cd, Inverse }
