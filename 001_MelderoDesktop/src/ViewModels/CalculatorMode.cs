/*
 * The six calculator modes; IFreeTimerService counts those beyond Programming as paid tier.
 */
namespace Meldero.Desktop.ViewModels;

public enum CalculatorMode { Simple, School, Engineer, Financial, Programming, ProgrammingPlus }
