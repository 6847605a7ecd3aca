/*
 * A list of speckles keyed by storehouse key, with lookups that treat one named filter's value as
 * a Locator. GetDictionaryByFilterName maps that locator to its speckle for every speckle carrying
 * the filter, and GetDictionaryByFilterIdentifier does the same using the name from a composite
 * identifier. FindByLocatorFilter returns the first speckle whose filter value equals a given
 * locator.
 */
using System;
using System.Collections.Generic;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class Speckles: KernelSortedList<Locator, Speckle>
	{
        public Speckles(): base(LocatorComparer.Instance)
        {
		}
		
		
		
		public override Locator GetKey(Speckle item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            return item.StorehouseKey;
		}


        public Dictionary<Locator, Speckle> GetDictionaryByFilterName(string filterName)
        {
            ValidationUtils.TextHasContent(filterName, nameof(filterName));

            Dictionary<Locator, Speckle> dictionary = new Dictionary<Locator, Speckle>();
            foreach (Speckle speckle in this)
            {
                // Speckles with no loaded filters, or without this filter, are skipped rather than
                // reported.
                if (speckle.LoadedSpeckleFilters != null)
                {
                    SpeckleFilter speckleFilter = speckle.LoadedSpeckleFilters[filterName];
                    if (speckleFilter != null)
                    {
                        Locator key = speckleFilter.Value as Locator;
                        // A null value also fails the as cast, so it throws like a non-Locator
                        // value, with the speckle's storehouse key attached.
                        if (key == null)
                            throw new ValidationException(string.Format("The value of the speckle filter with the filter name \"{0}\" isn't a locator.", filterName), null, null, new ExceptionDetail("Speckle storehouse key", speckle.StorehouseKey));
                        // Two speckles with the same locator value make Dictionary.Add throw
                        // ArgumentException.
                        dictionary.Add(key, speckle);
                    }
                }
            }
            return dictionary;
        }


        public Dictionary<Locator, Speckle> GetDictionaryByFilterIdentifier(string compositeIdentifier)
        {
            SpeckleFilterIdentifier speckleFilterIdentifier = new SpeckleFilterIdentifier(compositeIdentifier);
            return this.GetDictionaryByFilterName(speckleFilterIdentifier.Name);
        }


        public Speckle FindByLocatorFilter(string filterName, Locator locatorToFind)
        {
            ValidationUtils.TextHasContent(filterName, nameof(filterName));
            ValidationUtils.ObjectHasContent(locatorToFind, nameof(locatorToFind));

            // A linear scan in list order. A speckle with a non-Locator value throws if it is
            // reached before a match, and null comes back when nothing matches.
            foreach (Speckle speckle in this)
            {
                if (speckle.LoadedSpeckleFilters != null)
                {
                    SpeckleFilter speckleFilter = speckle.LoadedSpeckleFilters[filterName];
                    if (speckleFilter != null)
                    {
                        Locator key = speckleFilter.Value as Locator;
                        if (key == null)
                            throw new ValidationException(string.Format("The value of the speckle filter with the filter name \"{0}\" isn't a locator.", filterName), null, null, new ExceptionDetail("Speckle storehouse key", speckle.StorehouseKey));
                        if (key.Equals(locatorToFind))
                            return speckle;
                    }
                }
            }
            return null;
        }
	}
}
