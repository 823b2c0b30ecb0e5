/*
 * Turns a feed stream into compatibility data whose artifact addresses resolve against the feed's
 * own address. The reader parses the stream with the library's ExaktCompatability class and wraps
 * the result together with the address the stream came from. The wrapper forwards each query and
 * wraps every returned artifact in a BuildArtifactWrapper carrying that address.
 * BuildArtifactWrapper takes the artifact's members once and works out Uri on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;

using Peldevio.ossExaktCompatibility;


namespace
Peldevio.Konfig
{
    public class ExaktCompatabilityFeedReader
        : IFeedReader
    {
        /// <summary>
        /// This filter is passed to the library on each parse.
        /// </summary>
        private ExaktCompatability.EUpdateType iUpdateTypes;

        public ExaktCompatabilityFeedReader(
            ExaktCompatability.EUpdateType aUpdateTypes
            )
        {
            iUpdateTypes =
                aUpdateTypes;
        }

        public ExaktCompatabilityWrapper
        ExaktCompatability
        {
            get;
            private set;
        }

        public void
        Read(
            Stream aStream,
            string aUri
            )
        {
            // Parsing happens inside Read. Any exception reaches the caller, and
            // ExaktCompatability stays unset.
            var compatability =
                new Peldevio.ossExaktCompatibility.ExaktCompatability(aStream, iUpdateTypes);

            // aUri is the address the stream was read from. It becomes the base for every artifact
            // Uri.
            ExaktCompatability =
                new ExaktCompatabilityWrapper(compatability, aUri);
        }
    }

    public class
    ExaktCompatabilityWrapper
        : IExaktCompatability
    {
        private readonly ExaktCompatability iCompatability;
        private readonly string              iFeedUri;

        public
        ExaktCompatabilityWrapper(
            ExaktCompatability aCompatibility,
            string aFeedUri
            )
        {
            iCompatability = aCompatibility;
            iFeedUri       = aFeedUri;
        }

        public IEnumerable<IBuildArtifact>
        GetCompilers(
            string aExaktEngine
            )
        {
            // Select is lazy, so new wrappers are created each time the result is enumerated.
            return iCompatability.GetCompilers(aExaktEngine)
                                 .Select(c => new BuildArtifactWrapper(c, iFeedUri));
        }

        public IEnumerable<IBuildArtifact>
        GetPhysicalSpeakerDesigns()
        {
            return iCompatability.GetPhysicalSpeakerDesigns()
                                 .Select(psd => new BuildArtifactWrapper(psd, iFeedUri));
        }

        public IEnumerable<RoomConfiguration>
        GetRoomConfigurations(
            string aExaktVersion,
            Pcas aExaktPcas
            )
        {
            // Each configuration is rebuilt from wrapped parts so every artifact it exposes
            // resolves its Uri against the feed. A null fallback stays null, which BuildArtifacts
            // expects.
            return iCompatability.GetRoomConfigurations(aExaktVersion, aExaktPcas)
                                 .Select(rc =>
                new RoomConfiguration(
                    new BuildArtifactWrapper(rc.Bitstream, iFeedUri),
                    rc.Fallback != null ? new BuildArtifactWrapper(rc.Fallback, iFeedUri) : null,
                    new BuildArtifactWrapper(rc.SpeakerDesign, iFeedUri),
                    new BuildArtifactWrapper(rc.PhysicalSpeakerDesign, iFeedUri),
                    new BuildArtifactWrapper(rc.Compiler, iFeedUri))
                                 );
        }

        public RoomConfiguration
        GetRoomConfiguration(
            string[] aIds
            )
        {
            // A null result from the library is returned as null rather than wrapped.
            var rc = iCompatability.GetRoomConfiguration(aIds);

            if (rc != null)
            {
                return
                    new RoomConfiguration(
                        new BuildArtifactWrapper(rc.Bitstream, iFeedUri),
                        (rc.Fallback != null) ? new BuildArtifactWrapper(rc.Fallback, iFeedUri) : null,
                        new BuildArtifactWrapper(rc.SpeakerDesign, iFeedUri),
                        new BuildArtifactWrapper(rc.PhysicalSpeakerDesign, iFeedUri),
                        new BuildArtifactWrapper(rc.Compiler, iFeedUri));
            }
            else
                return
                    null;
        }

        public bool
        IsSupported(
            Pcas aExaktPcas
            )
        {
            return
                iCompatability.IsSupported(aExaktPcas);
        }

        public void
        SetUpdateTypes(ExaktCompatability.EUpdateType aUpdateTypes)
        {
            // This forwards to the object already parsed, so the filter change applies to the data
            // this wrapper holds without a new parse.
            iCompatability.SetUpdateTypes(aUpdateTypes);
        }

    }

    public class
    BuildArtifactWrapper
        : IBuildArtifact
    {
        private readonly IBuildArtifact iArtifact;
        private readonly string         iFeedUri;

        public
        BuildArtifactWrapper(
            IBuildArtifact aArtifact,
            string aFeedUri
            )
        {
            iArtifact = aArtifact;
            iFeedUri  = aFeedUri;

            // Every member except Uri is taken from the artifact here, once. Uri is read from
            // iArtifact on each access.
            Attributes  = aArtifact.Attributes;
            Author      = aArtifact.Author;
            Date        = aArtifact.Date;
            Description = aArtifact.Description;
            Id          = aArtifact.Id;
            Name        = aArtifact.Name;
            Notes       = aArtifact.Notes;
            Quality     = aArtifact.Quality;
            Type        = aArtifact.Type;
            Version     = aArtifact.Version;
        }


        public Dictionary<string, string>
        Attributes
        {
            get; private set;
        }

        public string
        Author
        {
            get; private set;
        }

        public string
        Date
        {
            get; private set;
        }

        public string
        Description
        {
            get; set;
        }

        public string
        Id
        {
            get; private set;
        }

        public string
        Name
        {
            get; private set;
        }

        public string[]
        Notes
        {
            get; private set;
        }

        public string
        Quality
        {
            get; private set;
        }

        public string
        Type
        {
            get; private set;
        }

        public string
        Version
        {
            get; private set;
        }

        // backwards compatability
        public string
        Uri
        {
            get
            {
                // Only non-empty addresses other than the literal "None" are resolved. Those two
                // cases are returned unchanged.
                if(!String.IsNullOrEmpty(iArtifact.Uri) &&
                    iArtifact.Uri != "None")
                {
                    // A relative address is joined to the feed address by standard URI rules: with
                    // a feed at .../dir/feed.json and an artifact address builds/a.zip, the result
                    // is .../dir/builds/a.zip. An absolute artifact address is kept as it is, and
                    // a relative feed address throws UriFormatException.
                    System.Uri fileUri = new System.Uri(new System.Uri(iFeedUri, UriKind.Absolute), iArtifact.Uri);

                    return fileUri.AbsoluteUri;
                }
                return
                    iArtifact.Uri;
            }
        }
    
    }
}
