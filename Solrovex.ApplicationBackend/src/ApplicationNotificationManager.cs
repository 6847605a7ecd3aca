/*
 * Shows the application's notification state in two places: a system tray icon and a paused-state
 * progress indicator on the main window's taskbar button. Notify drives both. It drops a repeat of
 * the current notification that is not newer, stores the new state, updates the taskbar, and then
 * swaps the tray icon. The icon is loaded by name from a resource assembly, through an anchor type
 * chosen when that assembly is set. Clicking the tray icon restores the application window. After
 * Close the tray icon is gone, but Notify still records state and updates the taskbar.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Shell;
using Solrovex.Controls;
using Solrovex.Kernel;
using Window = System.Windows.Window;

namespace Solrovex.ApplicationBackend
{
    public class ApplicationNotificationManager
    {
        #region Private fields

        /// <summary>
        /// Null after Close. Notify checks for this and then stops after updating stored state and
        /// the taskbar.
        /// </summary>
        private System.Windows.Forms.NotifyIcon NotificationIcon;

        /// <summary>
        /// Used together with Notification to drop repeats in Notify. DateTime.MinValue means that
        /// no notification time has been recorded yet.
        /// </summary>
        private DateTime LastNotificationTime = DateTime.MinValue;

        /// <summary>
        /// Anchor type handed to the Icon constructor in Notify. Only the ResourceAssembly setter
        /// assigns it, so it comes from the current resource assembly.
        /// </summary>
        private Type TypeInResourceAssembly;

        #endregion

        #region Constructors

        /// <summary>
        /// The properties go through their validating setters before the NotifyIcon is created, so
        /// a rejected assembly or prefix throws before any tray icon exists. The icon starts with
        /// no image and hidden until Notify shows one.
        /// </summary>
        public ApplicationNotificationManager(Assembly resourceAssembly,
            string resourcePrefix)
        {
            ResourceAssembly = resourceAssembly;
            ResourcePrefix = resourcePrefix;

            NotificationIcon = new System.Windows.Forms.NotifyIcon();

            NotificationIcon.MouseClick += NotificationIcon_MouseClick;
        }
        
        #endregion

        #region Public properties
        
        /// <summary>
        /// {0} is ResourcePrefix and {1} is the notification's enum name. For example, prefix
        /// "Tray." with NewLetter gives "Tray.NewLetter.ico".
        /// </summary>
        public const string ResourceNameTemplate = "{0}{1}.ico";

        private Assembly _ResourceAssembly;
        public Assembly ResourceAssembly
        {
            get
            {
                return _ResourceAssembly;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ResourceAssembly));

                _ResourceAssembly = value;

                // Icons are loaded as manifest resources relative to a type, so the assembly must
                // contain at least one type; the first one found that the compiler didn't generate
                // (those stand in other namespaces) is used.
                var foundTypes = _ResourceAssembly.GetTypes();

                if (ArrayUtils.NoContent(foundTypes))
                {
                    throw new ValidationException(
                        string.Format("The resource assembly \"{0}\" contains no types.",
                        _ResourceAssembly.FullName));
                }

                // Array.Find returns null when every type is compiler-generated. The fallback then
                // takes the first type, so an anchor is still available.
                TypeInResourceAssembly = Array.Find(foundTypes, type => !type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) ?? foundTypes[0];
            }
        }

        private string _ResourcePrefix;
        public string ResourcePrefix
        {
            get
            {
                return _ResourcePrefix;
            }
            protected set
            {
                ValidationUtils.TextHasContent(value, nameof(ResourcePrefix));

                _ResourcePrefix = value;
            }
        }

        private ApplicationNotifications _Notification;
        public ApplicationNotifications Notification
        {
            get
            {
                return _Notification;
            }
            protected set
            {
                _Notification = value;
            }
        }

        private string _Tooltip;
        public string Tooltip
        {
            get
            {
                return _Tooltip;
            }
            protected set
            {
                _Tooltip = value;
            }
        }
        
        #endregion

        #region Commands

        /// <summary>
        /// Fires for a click with any mouse button and returns the application to normal
        /// visibility.
        /// </summary>
        private void NotificationIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.Normal);
        }

        /// <summary>
        /// Marks or clears the taskbar button for the given notification. It returns quietly when
        /// there is no main window or the window has no TaskbarItemInfo.
        /// </summary>
        private static void NotifyInTaskbar(ApplicationNotifications notification)
        {
            if (notification == ApplicationNotifications.NewLetter)
            {
                // A hidden application is moved to Minimize, so the indicator set below belongs to
                // a window that is no longer hidden. A visible one keeps its current state.
                if (ControlsUtils.GetApplicationVisibility() == ApplicationVisibilities.Hide)
                {
                    ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.Minimize);
                }
            }

            var window = ControlsUtils.GetAppMainWindow();
            
            if (window == null
                || window.TaskbarItemInfo == null)
            {
                return;
            }

            // NewLetter shows a full bar in the paused state, because ProgressValue 1 means 100%.
            // Every other notification clears the indicator, so the value then has no visible
            // effect.
            window.TaskbarItemInfo.ProgressState = notification == ApplicationNotifications.NewLetter ? 
                TaskbarItemProgressState.Paused : TaskbarItemProgressState.None;
            window.TaskbarItemInfo.ProgressValue = 1;
        }
        
        #endregion

        #region Public commands

        /// <summary>
        /// Disposes the tray icon and drops the reference. Afterwards Notify skips the tray part.
        /// </summary>
        public void Close()
        {
            this.NotificationIcon.Dispose();
            this.NotificationIcon = null;
        }

        /// <summary>
        /// Applies a notification to the taskbar and the tray, unless it only repeats the current
        /// one.
        /// </summary>
        public void Notify(ApplicationNotifications notification, DateTime notificationTime, string tooltip)
        {
            // A repeat is dropped only when the kind is unchanged and its time is not later than
            // the stored one. For example, a second NewLetter with the same or an earlier time is
            // ignored, while any change of kind is applied whatever its time.
            if (this.Notification == notification && this.LastNotificationTime >= notificationTime)
            {
                return;
            }

            // State is stored before the tray check, so after Close the manager still tracks the
            // latest notification and updates the taskbar.
            this.Notification = notification;
            this.LastNotificationTime = notificationTime;
            this.Tooltip = tooltip;

            NotifyInTaskbar(this.Notification);

            if (this.NotificationIcon == null)
            {
                return;
            }

            // The old Icon is kept until the new one, or null, is assigned and is disposed only
            // afterwards, so the tray never refers to a disposed icon.
            var closingIcon = this.NotificationIcon.Icon;

            if (this.Notification == ApplicationNotifications.None)
            {
                this.NotificationIcon.Icon = null;
                this.NotificationIcon.Visible = false;
            }
            else
            {
                // The name is resolved by the Icon(Type, string) constructor as a manifest
                // resource in the anchor type's assembly, scoped by that type's namespace.
                var iconResourceName = string.Format(ResourceNameTemplate, ResourcePrefix, this.Notification);
                this.NotificationIcon.Icon = new Icon(TypeInResourceAssembly, iconResourceName);
                this.NotificationIcon.Text = this.Tooltip;
                this.NotificationIcon.Visible = true;
            }

            if (closingIcon != null)
            {
                closingIcon.Dispose();
            }
        }

        /// <summary>
        /// Unlike NotifyInTaskbar, this does nothing unless the application is hidden. It neither
        /// reads nor changes Notification, so the stored state and the tray icon stay as they are.
        /// </summary>
        public void EnsureNewLetterNotificationInTaskbar()
        {
            if (ControlsUtils.GetApplicationVisibility() != ApplicationVisibilities.Hide)
            {
                return;
            }

            ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.Minimize);

            var window = ControlsUtils.GetAppMainWindow();
            
            if (window == null
                || window.TaskbarItemInfo == null)
            {
                return;
            }

            window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Paused;
            window.TaskbarItemInfo.ProgressValue = 1;
        }
        
        #endregion
    }
}
