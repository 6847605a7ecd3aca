/*
 * Declares the managed view of the Windows Firewall COM type library: enums whose numbers go to
 * the firewall unchanged, and ComImport interfaces that managed code calls into. A COM object
 * created elsewhere by ProgID is cast to INetFwPolicy2 or INetFwRule, and each property access or
 * method call then goes through the runtime into that object. Policy.Rules yields an INetFwRules
 * collection: foreach over it produces INetFwRule items to match by Name and Direction, and Add
 * hands a newly created INetFwRule to the live policy. The GUIDs, DispIds and member order must
 * mirror the type library, or calls reach the wrong member.
 */
namespace NetFwTypeLib
{

	#region Enums

	// NET_FW_ACTION_ enumeration

	public enum NET_FW_ACTION_
	{
		/// <summary>
		/// These values must equal those of the COM type library. They are passed straight to the
		/// firewall, and the policy interprets the numbers.
		/// </summary>
		NET_FW_ACTION_BLOCK = 0,
		/// <summary>
		/// WindowsFirewall.AddRule writes this value to every rule it creates or updates, so all
		/// rules it touches become allow rules.
		/// </summary>
		NET_FW_ACTION_ALLOW = 1,
		/// <summary>
		/// Like the other MAX members, this is one past the last real value and only marks the end
		/// of the range.
		/// </summary>
		NET_FW_ACTION_MAX = 2,
	}

	// NET_FW_IP_PROTOCOL_ enumeration

	public enum NET_FW_IP_PROTOCOL_
	{
		/// <summary>
		/// These are IP protocol numbers: TCP is 6 and UDP is 17. 256 lies outside the 0–255
		/// protocol range and means any protocol.
		/// </summary>
		NET_FW_IP_PROTOCOL_TCP = 6,
		/// <summary>
		/// INetFwRule.Protocol is an int, so callers cast these members; for example,
		/// (int)NET_FW_IP_PROTOCOL_UDP stores 17.
		/// </summary>
		NET_FW_IP_PROTOCOL_UDP = 17,
		/// <summary>
		/// AddRule casts its protocol argument with (int), so 256 reaches the rule unchanged.
		/// </summary>
		NET_FW_IP_PROTOCOL_ANY = 256,
	}

	// NET_FW_PROFILE_TYPE2_

	public enum NET_FW_PROFILE_TYPE2_
	{
		/// <summary>
		/// These are bit flags and may be ORed together, e.g. DOMAIN | PRIVATE = 3. ALL is
		/// int.MaxValue, so it sets every profile bit.
		/// </summary>
		NET_FW_PROFILE2_DOMAIN = 1,
		/// <summary>
		/// Each profile owns its own bit, so a mask is tested with &amp;; for example, 3 &amp;
		/// PRIVATE gives 2, which is nonzero, so the private profile is included.
		/// </summary>
		NET_FW_PROFILE2_PRIVATE = 2,
		/// <summary>
		/// AddRule leaves this bit out unless alsoPublicProfile is true, because the DOMAIN |
		/// PRIVATE mask, 3, has bit 4 clear.
		/// </summary>
		NET_FW_PROFILE2_PUBLIC = 4,
		/// <summary>
		/// The decimal literal is 0x7FFFFFFF, the same number as int.MaxValue, which AddRule writes
		/// directly into Profiles.
		/// </summary>
		NET_FW_PROFILE2_ALL = 2147483647,
	}

	// NET_FW_RULE_DIRECTION_ enumeration

	public enum NET_FW_RULE_DIRECTION_
	{
		/// <summary>
		/// The values start at 1; 0 is not a valid direction. MAX is only an upper bound and is not
		/// a real direction.
		/// </summary>
		NET_FW_RULE_DIR_IN = 1,
		/// <summary>
		/// HasRule and FindRule test Direction for equality. The same name can therefore exist as
		/// one IN rule and one OUT rule at once, and they are found and updated separately.
		/// </summary>
		NET_FW_RULE_DIR_OUT = 2,
		/// <summary>
		/// AddRule copies its direction argument into the rule without a range check, so the value
		/// 3 would be passed on as given.
		/// </summary>
		NET_FW_RULE_DIR_MAX = 3,
	}

	#endregion

	#region Interfaces

	// INetFwMgr interface

	[System.Runtime.InteropServices.Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	[System.Runtime.InteropServices.ComImport()]
	public interface INetFwMgr
	{
		// No member is called: the manager is only created.
	}

	// INetFwPolicy2 interface

	[System.Runtime.InteropServices.Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	[System.Runtime.InteropServices.ComImport()]
	public interface INetFwPolicy2
	{
		/// <summary>
		/// Only a getter is declared, so this is read-only. The int is a mask of
		/// NET_FW_PROFILE_TYPE2_ bits and can be tested against the enum members with &amp;.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		int CurrentProfileTypes
		{
			// InternalCall with MethodCodeType.Runtime marks an accessor that has no managed body;
			// the runtime supplies the call into the COM object. Every member below carries the
			// same pair.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(1)]
			get;
		}

		/// <summary>
		/// The profile-indexed property is exposed as an indexer. IndexerName gives it the COM name
		/// FirewallEnabled in metadata, so binding still works.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerNameAttribute("FirewallEnabled")]
		[System.Runtime.InteropServices.DispId(2)]
		bool this[[System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType]
		{
			// Reading Policy[profile] reports whether the firewall is on for that profile.
			// WindowsFirewall's IsEnabledFor methods each pass a single profile bit here.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(2)]
			get;

			// An assignment such as Policy[profile] = value arrives here with the profile as the
			// index and the bool as the value, under the same DispId 2 as the getter.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(2)]
			[param: System.Runtime.InteropServices.In]
			set;
		}

		/// <summary>
		/// The result is marshalled as a VARIANT (UnmanagedType.Struct), so the managed value is an
		/// object whose runtime type the caller must test or cast.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(3)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
		object get_ExcludedInterfaces([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType);

		/// <summary>
		/// The interfaces object is converted to a VARIANT on the way in, so its managed type
		/// determines the VARIANT type the firewall receives.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(3)]
		void set_ExcludedInterfaces([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType, [System.Runtime.InteropServices.In(), System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object interfaces);

		/// <summary>
		/// A property that takes a parameter cannot be written as a C# property. It is declared as
		/// SpecialName get_/set_ methods that share one DispId, which together form the one COM
		/// property.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(4)]
		bool get_BlockAllInboundTraffic([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType);

		/// <summary>
		/// WindowsFirewall's Block...InboundConnections methods each pass one profile together with
		/// the caller's bool. True sets the block for that profile, and false clears it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(4)]
		void set_BlockAllInboundTraffic([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType, [System.Runtime.InteropServices.In()] bool Block);

		/// <summary>
		/// This is the same get_/set_ pattern as BlockAllInboundTraffic, under DispId 5; the
		/// profile argument selects whose setting is read.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(5)]
		bool get_NotificationsDisabled([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType);

		/// <summary>
		/// The profile comes first and the bool second, matching the order of the COM property's
		/// parameters.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(5)]
		void set_NotificationsDisabled([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType, [System.Runtime.InteropServices.In()] bool disabled);

		/// <summary>
		/// This is another per-profile get_/set_ pair, under DispId 6, so each profile is read with
		/// its own call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(6)]
		bool get_UnicastResponsesToMulticastBroadcastDisabled([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType);

		/// <summary>
		/// The bool parameter is named disabled, so passing true turns the feature off for that
		/// profile.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.CompilerServices.SpecialName]
		[System.Runtime.InteropServices.DispId(6)]
		void set_UnicastResponsesToMulticastBroadcastDisabled([System.Runtime.InteropServices.In()] NET_FW_PROFILE_TYPE2_ profileType, [System.Runtime.InteropServices.In()] bool disabled);

		/// <summary>
		/// Each access returns the policy's live rule collection. Rules added through it take
		/// effect in the firewall policy.
		/// </summary>
		[System.Runtime.InteropServices.DispId(7)]
		NetFwTypeLib.INetFwRules Rules
		{
			// The collection is marshalled as a COM interface pointer and wrapped as INetFwRules.
			// HasRule and FindRule enumerate it with foreach, and AddRule reads it again to call
			// Add.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(7)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			get;
		}
	}

	// INetFwRule interface

	[System.Runtime.InteropServices.Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	[System.Runtime.InteropServices.ComImport()]
	public interface INetFwRule
	{
		/// <summary>
		/// For a ComImport interface, the runtime calls members by slot position. Their order must
		/// therefore match the COM interface: inserting, removing or reordering members would call
		/// the wrong slot.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		string Name
		{
			// BStr marshalling turns the COM string into a managed string. HasRule and FindRule
			// compare that string with the requested name using OrdinalIgnoreCase.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(1)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			// AddRule writes the caller's name even to an existing rule. Because FindRule matched
			// while ignoring case, this can change only the letter case of the stored name.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(1)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// AddRule does not set Description, so an updated rule keeps its existing description.
		/// </summary>
		[System.Runtime.InteropServices.DispId(2)]
		string Description
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(2)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(2)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// This holds a program path. AddRule writes null here for service rules, and null is
		/// marshalled as a null BSTR.
		/// </summary>
		[System.Runtime.InteropServices.DispId(3)]
		string ApplicationName
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(3)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			// A null written here when isService is true clears the path, so an updated rule stops
			// naming a program.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(3)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// The lower-case name is kept as declared. Changing it would break every caller that uses
		/// it.
		/// </summary>
		[System.Runtime.InteropServices.DispId(4)]
		string serviceName
		{
			// AddServiceRules passes its serviceName argument through AddRule's
			// applicationFileName parameter, and that value ends up in this property.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(4)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(4)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// This is typed as int so that protocol numbers outside NET_FW_IP_PROTOCOL_ can be stored.
		/// Callers cast the enum.
		/// </summary>
		[System.Runtime.InteropServices.DispId(5)]
		int Protocol
		{
			// The getter returns the stored number, for example 6 for a TCP rule. Casting it back
			// to NET_FW_IP_PROTOCOL_ gives a named member only for 6, 17 or 256.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(5)]
			get;

			// AddRule writes (int)protocol here, so an argument of NET_FW_IP_PROTOCOL_TCP stores
			// 6.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(5)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}

		/// <summary>
		/// Ports are a string, such as "80,443" or "*", not a number. This allows lists and
		/// wildcards.
		/// </summary>
		[System.Runtime.InteropServices.DispId(6)]
		string LocalPorts
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(6)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			// AddRule never writes null or an empty string here, because it replaces either one
			// with "*" first.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(6)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// RemotePorts is handled like LocalPorts: AddRule writes the caller's string, and a
		/// remotePorts of "" becomes "*".
		/// </summary>
		[System.Runtime.InteropServices.DispId(7)]
		string RemotePorts
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(7)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(7)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// Unlike the port properties, AddRule applies no wildcard to address lists, so the meaning
		/// of a null list is left to the firewall.
		/// </summary>
		[System.Runtime.InteropServices.DispId(8)]
		string LocalAddresses
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(8)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(8)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// AddRule fills this from remoteIpAddresses, with the same lack of defaulting as
		/// LocalAddresses.
		/// </summary>
		[System.Runtime.InteropServices.DispId(9)]
		string RemoteAddresses
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(9)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(9)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// AddRule does not write this property on either new or existing rules.
		/// </summary>
		[System.Runtime.InteropServices.DispId(10)]
		string IcmpTypesAndCodes
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(10)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(10)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// The property is typed as the enum, so the int from COM surfaces directly as a
		/// NET_FW_RULE_DIRECTION_ value.
		/// </summary>
		[System.Runtime.InteropServices.DispId(11)]
		NET_FW_RULE_DIRECTION_ Direction
		{
			// HasRule and FindRule call this getter for each enumerated rule whose name matches.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(11)]
			get;

			// AddRule writes back the same direction that FindRule searched for, so an existing
			// rule keeps its direction.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(11)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}

		/// <summary>
		/// Like ExcludedInterfaces, this is VARIANT-typed and surfaces as object. AddRule does not
		/// set it.
		/// </summary>
		[System.Runtime.InteropServices.DispId(12)]
		object Interfaces
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(12)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(12)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
			set;
		}

		/// <summary>
		/// This is a free-form string, such as "All", not an enum.
		/// </summary>
		[System.Runtime.InteropServices.DispId(13)]
		string InterfaceTypes
		{
			// AddRule writes the same literal to every rule it touches, so any interface-type
			// setting already on an existing rule is replaced.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(13)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(13)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// For an existing rule, AddRule reads this property before changing anything else.
		/// </summary>
		[System.Runtime.InteropServices.DispId(14)]
		bool Enabled
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(14)]
			get;

			// AddRule writes Enabled last, after all the other properties are set; for a new rule
			// this happens before the rule is passed to Add.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(14)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}

		/// <summary>
		/// AddRule does not write Grouping, so an updated rule stays in whatever group it had.
		/// </summary>
		[System.Runtime.InteropServices.DispId(15)]
		string Grouping
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(15)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(15)]
			[param: System.Runtime.InteropServices.In()]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// This is a bit mask of NET_FW_PROFILE_TYPE2_ values, stored as an int.
		/// </summary>
		[System.Runtime.InteropServices.DispId(16)]
		int Profiles
		{
			// Test the bits with &: a value v covers the public profile when (v & 4) != 0, which
			// is true for int.MaxValue.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(16)]
			get;

			// AddRule writes only two values here, int.MaxValue or 3, depending on
			// alsoPublicProfile.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(16)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}

		/// <summary>
		/// This only has meaning for inbound rules.
		/// </summary>
		[System.Runtime.InteropServices.DispId(17)]
		bool EdgeTraversal
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(17)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(17)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}

		/// <summary>
		/// AddRule writes NET_FW_ACTION_ALLOW unconditionally, so an existing block rule with a
		/// matching name and direction becomes an allow rule.
		/// </summary>
		[System.Runtime.InteropServices.DispId(18)]
		NET_FW_ACTION_ Action
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(18)]
			get;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(18)]
			[param: System.Runtime.InteropServices.In()]
			set;
		}
	}

	// INetFwRules interface

	[System.Runtime.InteropServices.Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	[System.Runtime.InteropServices.ComImport()]
	public interface INetFwRules : System.Collections.IEnumerable
	{
		/// <summary>
		/// This read-only property gives the size of the policy's rule collection. The lookups in
		/// WindowsFirewall enumerate the rules instead of using Count.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		int Count
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
			[System.Runtime.InteropServices.DispId(1)]
			get;
		}

		/// <summary>
		/// This adds the rule to the live policy.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.InteropServices.DispId(2)]
		void Add([System.Runtime.InteropServices.In(), System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] NetFwTypeLib.INetFwRule rule);

		/// <summary>
		/// The only argument is a name, with no direction, so a call cannot choose between an
		/// inbound rule and an outbound rule that share that name. WindowsFirewall updates existing
		/// rules in place instead.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.InteropServices.DispId(3)]
		void Remove([System.Runtime.InteropServices.In(), System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);

		/// <summary>
		/// This looks up one rule by name alone. FindRule instead enumerates the collection and
		/// checks both Name and Direction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.InteropServices.DispId(4)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		NetFwTypeLib.INetFwRule Item([System.Runtime.InteropServices.In(), System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);

		/// <summary>
		/// DispId -4 is the standard enumerator ID. The custom marshaler turns the COM enumerator
		/// into an IEnumerator so that foreach works. The "new" keyword gives this COM slot to
		/// IEnumerable.GetEnumerator.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType = System.Runtime.CompilerServices.MethodCodeType.Runtime)]
		[System.Runtime.InteropServices.DispId(-4)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new System.Collections.IEnumerator GetEnumerator();
	}

	#endregion
}
