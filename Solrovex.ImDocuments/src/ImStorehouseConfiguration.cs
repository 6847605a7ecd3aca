/*
 * Holds storehouse settings: a set of post flag names and a draft letter message. Both the public
 * constructor and Deserialized add every name of the PostFlags enumeration to the flag set, so
 * those names sit alongside any flags already held.
 */
using Solrovex.ActionProcessor;
using Solrovex.Kernel.Serialization;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ImDocuments
{
	public class ImStorehouseConfiguration: ServiceListenersStorehouseConfiguration
	{
		SortedStrings _PostFlags;
		string _DraftLetterMessage;


		/// <summary>
		/// Leaves PostFlags null, unlike the public constructor.
		/// </summary>
		protected ImStorehouseConfiguration()
		{ }



		public ImStorehouseConfiguration(ActionServiceListenerConfigurations actionListenerServices):
			base(actionListenerServices)
		{
			PostFlags = new SortedStrings();
			AddPredefinedPostFlags();
		}





		[Serialize]
		public SortedStrings PostFlags
		{
			get => _PostFlags;
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(PostFlags), null, null);
				_PostFlags = value;
			}
		}



		[Serialize(MustBeDeserialized = false)]
		public string DraftLetterMessage
		{
			get => _DraftLetterMessage;
			set => _DraftLetterMessage = value;
		}



		/// <summary>
		/// Re-adds the enum names to whatever PostFlags holds, so a flag set that lacks some of
		/// them still ends up with every predefined name.
		/// </summary>
		protected virtual void Deserialized()
		{
			AddPredefinedPostFlags();
		}



		void AddPredefinedPostFlags()
		{
			var names = System.Enum.GetNames(typeof(Solrovex.PeerDocuments.PostFlags));

			foreach (string postFlag in names)
				((KernelKeyedList<string, string>)PostFlags).Add(postFlag, true);
		}
	}
}
