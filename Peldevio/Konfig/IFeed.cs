/*
 * An IFeed passes its content to an IFeedReader as a Stream along with its URI. SetUri chooses the
 * source, Refresh calls back when done, and EventChanged or EventNotFound reports the outcome.
 */
using System;
using System.IO;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IFeed : IDisposable
        {
            void Read(IFeedReader aReader);
            void SetUri(string aUri);
            void Refresh(Action aCallback);

            event EventHandler EventChanged;
            event EventHandler EventNotFound;
        }

        public interface IFeedReader
        {
            void Read(Stream aStream, string aUri);
        }
    }
}
