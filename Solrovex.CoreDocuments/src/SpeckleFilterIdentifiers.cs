/*
 * Models a filter identifier made of a name, an index from 0 to 15 and an optional overridden
 * name, parsed from text shaped like "name#index>override". A sorted list collects identifiers
 * keyed and ordered by their index. Both classes validate through their property setters, so each
 * construction path enforces the same rules.
 */
using System;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


public class SpeckleFilterIdentifiers:
	KernelSortedList<int, SpeckleFilterIdentifier>
{
	public SpeckleFilterIdentifiers():
		base(IntComparer.Instance)
	{ }


	/// <summary>
	/// Rejects an empty argument list; the no-argument call binds to the parameterless constructor
	/// instead.
	/// </summary>
	public SpeckleFilterIdentifiers(params SpeckleFilterIdentifier[] identifiers):
		base(IntComparer.Instance)
	{
		ValidationUtils.ArrayHasContent(identifiers, "identifiers");
		foreach (var identifier in identifiers)
			Add(identifier);
	}


	public SpeckleFilterIdentifiers(params string[] compositeIdentifiers):
		base(IntComparer.Instance)
	{
		ValidationUtils.ArrayHasContent(compositeIdentifiers, "compositeIdentifiers");
		foreach (var compositeIdentifier in compositeIdentifiers)
			Add(new SpeckleFilterIdentifier(compositeIdentifier));
	}


	/// <summary>
	/// Unlike the constructors, a null array yields null and an empty array yields an empty list.
	/// </summary>
	public static SpeckleFilterIdentifiers ToList(params SpeckleFilterIdentifier[] items)
	{
		if (items == null)
			return null;
		var list = new SpeckleFilterIdentifiers();
		foreach (var item in items)
			list.Add(item);
		return list;
	}


	/// <summary>
	/// The list is keyed by the identifier's index, so ordering follows the 0 to 15 range; a null
	/// item is rejected.
	/// </summary>
	public override int GetKey(SpeckleFilterIdentifier item)
	{
		ValidationUtils.ObjectHasContent(item, nameof(item));
		return item.Index;
	}
}


public class SpeckleFilterIdentifier
{
	public const char IndexSeparator = '#',
	                  OverriddenNameSeparator = '>';
	private string _Name, _OverriddenName;
	private int _Index;


	protected SpeckleFilterIdentifier()
	{ }


	public SpeckleFilterIdentifier(string name, int index)
	{
		Name = name;
		Index = index;
	}


	/// <exception cref = "ValidationException">If <paramref name = "compositeIdentifier" /> is <see langword = "null" />, empty or whitespace, its index separator is missing or at its beginning or end, or its index isn't an integer from 0 to 15.</exception>
	public SpeckleFilterIdentifier(string compositeIdentifier)
	{
		ValidationUtils.TextHasContent(compositeIdentifier, nameof(compositeIdentifier));


		// Find the overridden name
		string overriddenName = null;
		// A '>' at the very start or end is not taken as a separator, and nameIndex then falls
		// back to the full length so the index runs to the end of the text.
		var nameIndex = compositeIdentifier.IndexOf(OverriddenNameSeparator);
		if (nameIndex > 0 && nameIndex < compositeIdentifier.Length - 1)
			overriddenName = compositeIdentifier.Substring(nameIndex + 1);
		else
			nameIndex = compositeIdentifier.Length;


		// Extract the index
		var indexIndex = compositeIdentifier.IndexOf(IndexSeparator);
		if (indexIndex <= 0 || indexIndex >= compositeIdentifier.Length - 1)
			throw new ValidationException($"The \"{IndexSeparator}\" separator is missing from the composite identifier \"{compositeIdentifier}\", or is at its beginning or end.");
		// The index text lies between '#' and '>', so '>' must come after '#'. For "blur#3>soft",
		// indexIndex 4 and nameIndex 6 give Substring(5, 1) = "3"; for "blur#3", nameIndex 6 gives
		// the same.
		var textIndex = compositeIdentifier.Substring(indexIndex + 1, nameIndex - (indexIndex + 1));
		ValidationUtils.Integer(textIndex, 0, 15, "textualIndex");
		Index = int.Parse(textIndex);


		// Eventually store the values
		Name = compositeIdentifier.Substring(0, indexIndex);
		OverriddenName = overriddenName;
	}


	[Serialize]
	public string Name
	{
		get => _Name;
		protected set
		{
			ValidationUtils.TextHasContent(value, nameof(Name));
			_Name = value;
		}
	}


	[Serialize]
	public string OverriddenName
	{
		get => _OverriddenName;
		// Unlike Name, this may be null or empty, meaning no override was given.
		protected set => _OverriddenName = value;
	}


	[Serialize]
	public int Index
	{
		get => _Index;
		protected set
		{
			// Checked on every set, so the name-and-index constructor enforces the same 0 to 15
			// range as parsing.
			ValidationUtils.Integer(value, 0, 15, nameof(Index));
			_Index = value;
		}
	}
}
