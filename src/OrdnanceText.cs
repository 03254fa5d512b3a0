using ForgeUI;

namespace ForgeOrdnance;

/// <summary>Player facing copy behind stable keys.</summary>
internal static class OrdnanceText
{
    /// <summary>
    /// Every key lookup goes through this one handle, so all text resolves under the same mod
    /// identifier.
    /// </summary>
    private static readonly UIKitMod Ui = UIKit.Mod("EvtaNix.ForgeOrdnance");

    internal static string T(string key) => Ui.Text(key);
    /// <summary>
    /// Arguments are passed on for the text to format.
    /// </summary>
    internal static string T(string key, params object[] args) => Ui.Text(key, args);

    /// <summary>The operator facing wording for a rejection reason.</summary>
    internal static string Reason(Rejection reason) => T(reason == default
        || !System.Enum.IsDefined(typeof(Rejection), reason) ? "reject.Other" : "reject." + reason);
}
