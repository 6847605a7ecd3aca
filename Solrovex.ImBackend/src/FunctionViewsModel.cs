using System;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;

using Kernel = Solrovex.Kernel;

using Solrovex.ActionProcessor;
using Solrovex.ActionClient;
using Solrovex.ApplicationDocuments;
using Solrovex.ApplicationBackend;
using Solrovex.BuildInfo;
using Solrovex.Controls;
using Solrovex.Cloning;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Networking;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.CoreDocuments;
using Solrovex.StarkDocuments;
using Solrovex.ImDocuments;
using Solrovex.PeerDocuments;
using Solrovex.DatabaseStorehouse;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Holds the registered function views and the one currently shown. Selecting a registration
	/// drops the current control, and the control is then rebuilt lazily on the next read of
	/// CurrentControl.
	/// </summary>
	public class FunctionViewsModel : BaseModel
	{
		
		protected FunctionViewsModel()
		{
			// Do not use.   
		}
		
		public FunctionViewsModel(ApplicationModel applicationModel) : base(applicationModel)
		{
			// Empty.
		}
		
		public ViewRegistrations<FunctionViewRegistrationAttribute> Registrations
		{
			get
			{
				// Registration scans the assemblies on first access only. The result is cached for
				// every later read.
				if (_Registrations != null)
					return _Registrations;

				_Registrations = new ViewRegistrations<FunctionViewRegistrationAttribute>();
				_Registrations.RegisterAssemblies();
				OnPropertyChanged("Registrations");
				
				return _Registrations;
			}
		}

		public ViewRegistration CurrentRegistration
		{
			get
			{
				return _CurrentRegistration;
			}
			set
			{
				if (_CurrentRegistration == value)
					return;

				_CurrentRegistration = value;
				OnPropertyChanged("CurrentRegistration");

				// Clearing the control makes the old control run ExitingUi. The control for the
				// new registration is created, and runs EnteringUi, on the next read of
				// CurrentControl.
				CurrentControl = null;
				
			}
		}
		
		public AppViewUserControl CurrentControl
		{
			get
			{
				if (_CurrentControl != null)
					return _CurrentControl;

				if (CurrentRegistration != null)
				{
					// Controls built here go through the setter, so they run EnteringUi. When the
					// registration yields nothing of type AppViewUserControl, the field stays null
					// and the next read tries again.
					AppViewUserControl control = CurrentRegistration.GetViewUserControl(ApplicationModel) as AppViewUserControl;
					if (control != null)
						CurrentControl = control;
				}

				return _CurrentControl;
			}
			protected set
			{
				if (_CurrentControl != value)
				{
					// Ask the previously selected control to do something before switching to another one.
					
					if (_CurrentControl != null)
						_CurrentControl.ExitingUi();

					_CurrentControl = value;
					
					// Ask the new control to do something before entering.
					
					if (_CurrentControl != null)
						_CurrentControl.EnteringUi();
				}
				
				// The change notification is raised even when the value is unchanged.
				OnPropertyChanged("CurrentControl");
			}
		}

		public void Navigate(Type viewType)
		{
			ValidationUtils.ObjectHasContent(viewType, "viewType");
			
			var registration = Registrations.FindByType(viewType);
			// Types without a registration are ignored and the current view stays as it is.
			if (registration == null)
				return;
			
			CurrentRegistration = registration;
		}
		
		private ViewRegistrations<FunctionViewRegistrationAttribute> _Registrations;
		
		private ViewRegistration _CurrentRegistration;
		AppViewUserControl _CurrentControl;
		
	}
}
