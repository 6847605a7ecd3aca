using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Solrovex.Kernel;
using Solrovex.CoreDocuments;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Controls;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Interfaces xaml and logic for generating an identity.
	/// </summary>
	public partial class GenerateIdentityWindow : BackgroundOperationWindow
	{
		UpnAlg _UpnAlg;
		ushort _ProcessingPort;
		AsymmAlg _EncryptionAca;
		AsymmAlg _SigningAca;
		AlgorithmSecurityLevel _AlgorithmSecurityLevel;

		PrivateIdentity _GeneratedIdentity;

		/// <summary>
		/// Leaves every algorithm setting unassigned; only the public constructor supplies what
		/// ExecuteCore needs.
		/// </summary>
		protected GenerateIdentityWindow()
			: base()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public GenerateIdentityWindow(UpnAlg upnAlg, ushort processingPort, AsymmAlg encryptionAca, AsymmAlg signingAca,
			AlgorithmSecurityLevel algorithmSecurityLevel)
			: base()
		{
			// Settings are assigned before InitializeComponent so the hint binding reads the final
			// security level on its first evaluation.
			this.UpnAlg = upnAlg;
			this.ProcessingPort = processingPort;
			this.EncryptionAca = encryptionAca;
			this.SigningAca = signingAca;
			this.AlgorithmSecurityLevel = algorithmSecurityLevel;

			this.InitializeComponent();
			this.LoadUi();
		}

		public UpnAlg UpnAlg
		{
			get { return _UpnAlg; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "UpnAlg", null);

				_UpnAlg = value;
				this.OnPropertyChanged("UpnAlg");
			}
		}

		public ushort ProcessingPort
		{
			get { return _ProcessingPort; }
			protected set
			{
				// Port 0 is rejected here; the accepted range is 1 to 65535.
				ValidationUtils.Integer((int)value, 1, 65535, "ProcessingPort", null);

				_ProcessingPort = value;
				this.OnPropertyChanged("ProcessingPort");
			}
		}

		public AsymmAlg EncryptionAca
		{
			get { return _EncryptionAca; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "EncryptionAca", null);

				_EncryptionAca = value;
				this.OnPropertyChanged("EncryptionAca");
			}
		}

		public AsymmAlg SigningAca
		{
			get { return _SigningAca; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "SigningAca", null);

				_SigningAca = value;
				this.OnPropertyChanged("SigningAca");
			}
		}

		public AlgorithmSecurityLevel AlgorithmSecurityLevel
		{
			get { return _AlgorithmSecurityLevel; }
			protected set
			{
				_AlgorithmSecurityLevel = value;
				this.OnPropertyChanged("AlgorithmSecurityLevel");
				// The hint is derived from the level, so both notifications must be raised
				// together.
				this.OnPropertyChanged("AlgorithmSecurityHint");
			}
		}

		public string AlgorithmSecurityHint
		{
			get
			{
				switch (this.AlgorithmSecurityLevel)
				{
					case AlgorithmSecurityLevel.Normal:
						return "(The normal algorithms are used, so this may take a few seconds.)";

					case AlgorithmSecurityLevel.Strong:
						return "(The strong algorithms are used, so this may take a few minutes.)";

					case AlgorithmSecurityLevel.Ultimate:
						return "(The strongest algorithms are used, so this may take a few tens of minutes.)";
				}

				// A level outside the three listed ones throws rather than showing an empty hint.
				throw ValidationUtils.Unhandled(this.AlgorithmSecurityLevel, "AlgorithmSecurityLevel");
			}
		}

		/// <summary>
		/// Contains the full identity with both public and sensitive parts, after ok was pressed, and it was generated.
		/// </summary>
		public PrivateIdentity GeneratedIdentity
		{
			get { return _GeneratedIdentity; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "GeneratedIdentity", null);

				_GeneratedIdentity = value;
				this.OnPropertyChanged("GeneratedIdentity");
			}
		}

		protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
		{
			ValidationUtils.ObjectHasContent(e, "e", null);

			// A null result leaves GeneratedIdentity unset, since its setter rejects null.
			if (e.Result == null)
				return;

			this.GeneratedIdentity = e.Result as PrivateIdentity;
		}

		protected override object ExecuteCore()
		{
			// Runs on the background worker. Both key pairs share one progress object, so
			// ElapsedTime covers the two generations together.
			this.EncryptionAca.GenerateKeyPair(this.LongOperationProgress);
			this.SigningAca.GenerateKeyPair(this.LongOperationProgress);

			// The identity is built only after both key pairs exist, from the same algorithm
			// objects.
			var generatedIdentity = new PrivateIdentity(this.UpnAlg, this.ProcessingPort, this.EncryptionAca, this.SigningAca);
			LogManager.Add(string.Format("Identity generated in {0:0.0} seconds.", this.LongOperationProgress.ElapsedTime), false);

			return generatedIdentity;
		}
	}
}
