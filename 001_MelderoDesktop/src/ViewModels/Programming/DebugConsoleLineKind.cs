/*
 * Kinds of debug console line: a call, output, or pass/fail status.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

public enum DebugConsoleLineKind { Call, Output, StatusOk, StatusFail }
