/*
 * Holds the request shapes for paged document searches and an id type that can mark a folder as
 * virtual. Virtual_ID prints as "virtual-{guid}" or as a bare guid, and TryParse reads either form
 * back. Its conversions turn Guid.Empty and empty or unparseable text into null instead of
 * throwing.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace ObreVia.Core.API.Models.Requests
{

    public class SearchDocumentsRequest
    {
        public Guid Tenant { get; set; }
        /// <summary>
        /// Unless set, a search returns up to 1000 results starting from the first.
        /// </summary>
        public int Top { get; set; } = 1000;
        public int Skip { get; set; } = 0;
        public Virtual_ID? StartFolder { get; set; }
        public List<CsiFilter> AttributeFilters { get; set; } = new();
    }

   

    public class CsiFilter
    {
        public Guid Attribute { get; set; }
        public string? Value1 { get; set; }
        public string? Value2 { get; set; }
        /// <summary>
        /// The comparison is "equals" unless set; Value2 may stay null.
        /// </summary>
        public string ComparisonType { get; set; } = "equals";
    }


    public class Virtual_ID
    {
        public bool IsVirtual { get; set; }
        public Guid Id { get; set; }

        public Virtual_ID() : this(Guid.Empty, false) { }
        public Virtual_ID(Guid id, bool isVirtual)
        {
            Id = id;
            IsVirtual = isVirtual;
        }

        public override string ToString() =>
            IsVirtual
                ? $"virtual-{Id}"
                : Id.ToString();

        public static bool TryParse(string input, out Virtual_ID? virtualId)
        {
            virtualId = null;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // The prefix match ignores case, so "VIRTUAL-{guid}" also gives IsVirtual true.
            var isVirtual = input.StartsWith("virtual-", StringComparison.OrdinalIgnoreCase);
            // Skips the eight characters of "virtual-".
            var idPart = isVirtual ? input[8..] : input;

            if (Guid.TryParse(idPart, out var guid))
            {
                virtualId = new Virtual_ID(guid, isVirtual);
                return true;
            }

            return false;
        }
        
        public static implicit operator Virtual_ID?(Guid guid)
        {
            // Guid.Empty becomes null rather than a Virtual_ID wrapping an empty id.
            if (guid == Guid.Empty)
                return null;

            return new Virtual_ID(guid, false);
        }

        /// <summary>
        /// A null Virtual_ID becomes a null Guid?, and IsVirtual is dropped.
        /// </summary>
        public static implicit operator Guid?(Virtual_ID? v) => v?.Id;

        public static explicit operator Virtual_ID(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            // Text that does not parse becomes null rather than an exception.
            return TryParse(input, out var vid) ? vid : null;
        }
    }
}
