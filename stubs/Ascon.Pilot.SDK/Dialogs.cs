// Stand-in for the host SDK's dialog service, its options and balloon icons.
using System.Collections.Generic;

namespace Ascon.Pilot.SDK
{
    public enum PilotBalloonIcon
    {
        Info,
        Warning
    }

    public interface IPilotDialogService
    {
        DialogOptions NewOptions();
        void ShowBalloon(string title, string text, PilotBalloonIcon icon);
        /// <summary>
        /// The documents chosen, or null when the dialog is cancelled.
        /// </summary>
        IEnumerable<IDataObject> ShowDocumentsSelectorDialog(DialogOptions options);
        /// <summary>
        /// The element-book elements chosen, or null when the dialog is cancelled.
        /// </summary>
        IEnumerable<IDataObject> ShowElementBookDialog(string configuration, string key, DialogOptions options);
    }

    /// <summary>
    /// No dialog of the host stand-in reads the options, so they are not kept.
    /// </summary>
    public sealed class DialogOptions
    {
        public DialogOptions WithCaption(string caption) => this;
        public DialogOptions WithOkButtonCaption(string caption) => this;
        public DialogOptions WithAllowMultiSelect(bool allow) => this;
        public DialogOptions WithAllowChecking(bool allow) => this;
        public DialogOptions WithCheckedNodes(IEnumerable<object> nodes) => this;
    }
}
