/*
 * Keeps sheaves sorted by their instance locators and looks them up through a named speckle filter
 * whose value must be a locator. One method maps every such filter value to its sheaf; the other
 * returns the first sheaf whose value matches a target.
 */
using System.Collections.Generic;

using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class Sheafs: KernelSortedList<Locator, ISheaf>
	{
		public Sheafs()
			: base(LocatorComparer.Instance)
		{
		}

		public override Locator GetKey(ISheaf item)
		{
			ValidationUtils.ObjectHasContent(item, nameof(item));

			return item.InstanceLocator;
		}

		public Dictionary<Locator, Sheaf> GetDictionaryByFilterName(string filterName)
		{
			ValidationUtils.TextHasContent(filterName, nameof(filterName));

			var result = new Dictionary<Locator, Sheaf>();

			// The foreach casts each stored ISheaf to Sheaf, so an item of another type throws;
			// sheaves whose filter lookup yields null are skipped.
			foreach (Sheaf sheaf in this)
			{
				SpeckleFilter item = sheaf.CollectSpeckleFilters()[filterName];

				if (item != null)
				{
					var locator = item.Value as Locator;

					if (locator == null)
						throw new ValidationException("The value of the speckle filter with the filter name \"{0}\" isn't a locator.".FormatText(filterName))
							.SetDetail("Sheaf locator", sheaf.InstanceLocator);

					// Two sheaves with equal filter locators make Dictionary.Add throw.
					result.Add(locator, sheaf);
				}
			}

			return result;
		}

		/// <summary>
		/// Find the first speckle filter whose value is a <c>Locator</c> and match the target locator.
		/// </summary>
		public Sheaf FindByLocatorFilter(string filterName, Locator locatorToFind)
		{
			ValidationUtils.TextHasContent(filterName, nameof(filterName));
			ValidationUtils.ObjectHasContent(locatorToFind, nameof(locatorToFind));

			foreach (Sheaf sheaf in this)
			{
				SpeckleFilter item = sheaf.CollectSpeckleFilters()[filterName];

				if (item != null)
				{
					var locator = item.Value as Locator;

					if (locator == null)
						throw new ValidationException("The value of the speckle filter with the filter name \"{0}\" isn't a locator.".FormatText(filterName))
							.SetDetail("Sheaf locator", sheaf.InstanceLocator);

					// The first match in sorted order wins; a non-locator value in an earlier
					// sheaf throws before later sheaves are checked.
					if (locator.Equals(locatorToFind))
						return sheaf;
				}
			}

			return null;
		}
	}
}
