/*
 * Names the three statistics calculation sections: one-variable, two-variable and regression.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;
public enum CalcSection { OneVar, TwoVar, Regression }
