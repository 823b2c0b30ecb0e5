/*
 * Describes one build artifact as read-only string fields, an array of notes and a string-keyed
 * attribute map, with Description the only settable member.
 */
using System;
using System.Collections.Generic;

namespace Peldevio.ossExaktCompatibility
{
    public interface IBuildArtifact
    {
        string Id { get; }

        string Date { get; }

        string Name { get; }

        string Description { get; set; }

        string Type { get; }

        string Author { get; }

        string Version { get; }

        string Quality { get; }

        string Uri { get; }

        string[] Notes { get;}

        Dictionary<string,string> Attributes { get; }
    }
}
