// Stand-in for iText 7's event listener contract (iText.Kernel.Pdf.Canvas.Parser.Listener).
using System.Collections.Generic;
using iText.Kernel.Pdf.Canvas.Parser.Data;

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(IEventData data, EventType type);

        /// <summary>The events wanted; null for all.</summary>
        ICollection<EventType> GetSupportedEvents();
    }
}
