/*
 * Shows modal messages and confirmations through a custom dialog form instead of the stock message
 * box. Every shortcut picks a button set and icon, defaults the title to "EvriLio", and passes
 * through `Show`, which builds the form, runs it modally and disposes it when it closes.
 */
using System.Windows.Forms;

namespace EvriLio.UI;

public static class PreloadMessageBox
{
    public static DialogResult ShowInfo(
        IWin32Window? owner,
        string message,
        string title = "EvriLio")
    {
        return Show(
            owner,
            message,
            title,
            MessageBoxButtons.OK,
            PreloadDialogIcon.Info);
    }

    public static DialogResult ShowWarning(
        IWin32Window? owner,
        string message,
        string title = "EvriLio")
    {
        return Show(
            owner,
            message,
            title,
            MessageBoxButtons.OK,
            PreloadDialogIcon.Warning);
    }

    public static DialogResult ShowError(
        IWin32Window? owner,
        string message,
        string title = "EvriLio")
    {
        return Show(
            owner,
            message,
            title,
            MessageBoxButtons.OK,
            PreloadDialogIcon.Error);
    }

    public static DialogResult ShowConfirm(
        IWin32Window? owner,
        string message,
        string title = "EvriLio")
    {
        return Show(
            owner,
            message,
            title,
            MessageBoxButtons.YesNo,
            PreloadDialogIcon.Question);
    }

    /// <summary>
    /// Same Yes/No question, with custom captions passed to the form for the two buttons.
    /// </summary>
    public static DialogResult ShowConfirm(
        IWin32Window? owner,
        string message,
        string title,
        string yesText,
        string noText)
    {
        return Show(
            owner,
            message,
            title,
            MessageBoxButtons.YesNo,
            PreloadDialogIcon.Question,
            yesText,
            noText);
    }

    /// <summary>
    /// A null owner shows the dialog with no owner window. The caller gets back whatever
    /// `DialogResult` the form set, and the `using` disposes the form after `ShowDialog` returns.
    /// </summary>
    public static DialogResult Show(
        IWin32Window? owner,
        string message,
        string title,
        MessageBoxButtons buttons,
        PreloadDialogIcon icon,
        string? yesText = null,
        string? noText = null,
        string? okText = null)
    {
        using var dialog = new PreloadDialogForm(
            message,
            title,
            buttons,
            icon,
            yesText,
            noText,
            okText);

        return owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(owner);
    }
}
