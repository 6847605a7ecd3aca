/*
 * A list of filters keyed by identifier name through StringInsensitiveComparer, with a second rule
 * that no two different names may share an index. ValidateAddOrUpdate enforces that rule item by
 * item, while EnsureFilterIndexUniqueness checks a whole list after the fact. Lookups go by name,
 * by composite identifier, or by an index from 0 to 15, and ToString renders each filter for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    // A list of speckle filters.
	// Every speckle filter has a unique name, or an identifier with an index, and a value.
	public class SpeckleFilters: KernelSortedList<string, SpeckleFilter>
	{
        public const string DisplayItemTemplate = "{0} ({1}) = \"{2}\"";
        public const string ItemSeparator = ", ";


        public SpeckleFilters(): base(StringInsensitiveComparer.Instance)
        {
        }


        // A constructor to create a list containing a given set of speckle filters.
        // The speckleFilters array argument shouldn't be null and all its elements should be different, non-null, from one another.
        public SpeckleFilters(params SpeckleFilter[] speckleFilters): base(StringInsensitiveComparer.Instance)
        {
            ValidationUtils.ArrayHasContent(speckleFilters, nameof(speckleFilters));

            foreach (SpeckleFilter item in speckleFilters)
            {
                this.Add(item);
            }
        }


        public static SpeckleFilters ToList(params SpeckleFilter[] items)
		{
            // Unlike the params constructor, a null array gives null instead of going through
            // ArrayHasContent, and an empty array gives an empty list.
            if (items == null)
                return null;
            SpeckleFilters result = new SpeckleFilters();
            foreach (SpeckleFilter item in items)
			{
				result.Add(item);
			}
			return result;
		}


        public void EnsureFilterIndexUniqueness()
        {
            Dictionary<int, SpeckleFilter> byIndex = new Dictionary<int,SpeckleFilter>();
            foreach (KeyValuePair<string, SpeckleFilter> kvp in this.Items)
			{
                // The first repeat found throws, naming both filters. With index 3 on names A and
                // B, the second one seen reports the first.
                int filterIndex = kvp.Value.Identifier.Index;
                if (byIndex.ContainsKey(filterIndex))
                    throw new ValidationException(string.Format("The speckle filters with the names \"{0}\" and \"{1}\" have the same index {2}.", kvp.Value.Identifier.Name, byIndex[filterIndex].Identifier.Name, filterIndex));
                byIndex.Add(filterIndex, kvp.Value);
            }
        }
		
		
		protected override void ValidateAddOrUpdate(SpeckleFilter item)
        {
            foreach (KeyValuePair<string, SpeckleFilter> kvp in this.Items)
            {
                // A matching index with the same name is allowed, so replacing a filter of an
                // equal name passes. Only a different name at an existing index is rejected.
                if ((kvp.Value.Identifier.Index == item.Identifier.Index) && (!TextUtils.Equals(kvp.Value.Identifier.Name, item.Identifier.Name)))
                    throw new ValidationException(string.Format("Can't add a speckle filter with the name \"{0}\" and the index {1} because a duplicate index already exists for the filter name \"{2}\".", item.Identifier.Name, item.Identifier.Index, kvp.Value.Identifier.Name));
            }
        }


        public override string GetKey(SpeckleFilter item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));

            return item.Identifier.Name;
        }

        public SpeckleFilter GetByCompositeIdentifier(string compositeIdentifier)
        {
            // The index part of the composite string plays no role; only its Name selects the
            // entry.
            SpeckleFilterIdentifier filterIdentifier = new SpeckleFilterIdentifier(compositeIdentifier);
            return this[filterIdentifier.Name];
        }

		
		public SpeckleFilter GetByIndex(int filterIndex)
        {
            // Indexes outside 0 to 15 are rejected. Within that range, a linear scan returns the
            // first filter with that index, or null.
            ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

            foreach (KeyValuePair<string, SpeckleFilter> kvp in this.Items)
            {
                if (kvp.Value.Identifier.Index == filterIndex)
                    return kvp.Value;
            }
            return null;
        }

		
		public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            int i = 0;
			foreach (SpeckleFilter speckleFilter in this)
			{
                string valueText;

                object filterValue = speckleFilter.Value;
				// Byte arrays are rendered by TextUtils.ArrayToMoteText16 with the arguments 4 and
				// a space. DateTime is rendered as year-month-day hour:minute:second with no time
				// zone, null as empty text inside the quotes, and anything else through ToString.
				if (filterValue is byte[])
                {
                    valueText = TextUtils.ArrayToMoteText16((byte[])filterValue, 4, " ");
                }
                else if (filterValue is DateTime)
                {
                    valueText = ((DateTime)filterValue).ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
                }
                else if (filterValue != null)
                {
                    valueText = filterValue.ToString();
                }
                else
                {
                    valueText = null;
                }

                builder.AppendFormat(DisplayItemTemplate, speckleFilter.Identifier.Name, speckleFilter.Identifier.Index, valueText);
                // The separator goes between items only: with three filters, i is 0 and then 1
                // before the last, so two separators appear.
                if (i < this.Count - 1)
                    builder.Append(ItemSeparator);
                i++;
            }
            return builder.ToString();
        }
    }
}
