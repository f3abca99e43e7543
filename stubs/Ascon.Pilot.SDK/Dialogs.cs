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

    public sealed class DialogOptions
    {
        public string Caption { get; private set; }
        public string OkButtonCaption { get; private set; }
        public bool AllowMultiSelect { get; private set; }
        public bool AllowChecking { get; private set; }
        public IEnumerable<object> CheckedNodes { get; private set; }

        public DialogOptions WithCaption(string caption) { Caption = caption; return this; }
        public DialogOptions WithOkButtonCaption(string caption) { OkButtonCaption = caption; return this; }
        public DialogOptions WithAllowMultiSelect(bool allow) { AllowMultiSelect = allow; return this; }
        public DialogOptions WithAllowChecking(bool allow) { AllowChecking = allow; return this; }
        public DialogOptions WithCheckedNodes(IEnumerable<object> nodes) { CheckedNodes = nodes; return this; }
    }
}
