/*
 * Marks a probe method with the slug and optional description that BuildProbe uses to find and
 * list it. BuildProbe compares the slug exactly and case-sensitively, and the slug must be unique
 * across all concrete types in the assembly.
 */
using System;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// Marks an instance method as a <c>sw sketch debug</c> probe: a short-lived sketch that is
    /// rebuilt in SolidWorks for inspection on demand. Unlike tests, probes must leave their
    /// document OPEN — the command reports the active document afterwards. The method must be
    /// public and take no parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SketchProbeAttribute : Attribute
    {
        public string Slug { get; }
        public string Description { get; }

        public SketchProbeAttribute(string slug, string description = "")
        {
            Slug = slug;
            Description = description;
        }
    }
}
