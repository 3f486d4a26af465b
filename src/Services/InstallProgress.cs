/*
 * Progress report with status text, a completion fraction and optional detail.
 */
namespace OBSALIX.Launcher.Services;

public sealed record InstallProgress(string Status, double Fraction, string Detail = "");
