using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Solrovex.ActionClient;
using Solrovex.ActionProcessor;
using Solrovex.ActionService;
using Solrovex.ApplicationBackend;
using Solrovex.CoreDocuments;
using Solrovex.ImBackend;
using Solrovex.ImDocuments;
using Solrovex.Kernel;
using Solrovex.Storehouse;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// The program's start (App, ApplicationModel, StorehouseModel) as far as it loads under Mono, which has no WPF:
    /// FunctionViewsModel holds a WPF control, ImBackendStorehouse.OpenStorehouse can show a password window and
    /// ApplicationNotificationManager.Notify sets the taskbar, so ApplicationModel's constructor, its OpenStorehouse
    /// and Close, and StorehouseModel can't run here; the test takes their steps that load, in their order.
    /// </summary>
    [Collection(nameof(ImConfiguration))]
    public class ImStartTests
    {
        static ImStartTests()
        {
            TestSetup.Init();
            // The program finds them among the types of its assemblies; Mono can't list Solrovex.ImBackend's, which holds WPF ones.
            PortableTypes.RegisterGlobal(typeof(ImClient));
            PortableTypes.RegisterGlobal(typeof(ImService));
        }

        /// <summary>
        /// ApplicationModel's constructor less the views model, the tray's notification manager (WinForms' NotifyIcon
        /// needs a display) and the log subscription.
        /// </summary>
        private sealed class StartingApplicationModel : ApplicationModel
        {
            public StartingApplicationModel(string[] commandLineParameters)
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                CommandLineParameters = commandLineParameters;
                Configuration = ImConfiguration.Load();
                LogRecordsModel = new LogRecordsModel(this);
                ActionClientHost = new ActionClientHost(this);
                ActionServiceHost = new ActionServiceHost(this);
            }
        }

        [Fact]
        public void EveryTrayStateHasItsIconInTheProgram()
        {
            Assembly program = Assembly.Load("Solrovex.Im");
            foreach (string name in Enum.GetNames(typeof(ApplicationNotifications)))
            {
                // None takes the icon away.
                if (name == nameof(ApplicationNotifications.None))
                    continue;
                // ApplicationNotificationManager's name: App's prefix in the namespace of the program's types.
                using (Stream stream = program.GetManifestResourceStream("Solrovex.Im.Resources.Images.ApplicationNotifications." + name + ".ico"))
                using (var icon = new Icon(stream))
                    Assert.Equal(16, icon.Width);
            }
        }

        [Fact]
        public void LastStorehouseOpensAtStartItsServiceListensAndClosingSavesTheConfiguration()
        {
            // Started by Windows: App passes the command line less the program's name.
            var model = new StartingApplicationModel(new[] { "-AutoStart" });
            Assert.True(AutoStartUtils.IsAutoStarting(model.CommandLineParameters));
            // No router here.
            model.Configuration.ActionProcessor.ForwardPorts = false;

            // A storehouse created before, with the password the start opens it with.
            var fileName = TestStorehouse.NewFileName();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            ImBackendStorehouse.CreateStorehouse(model.Configuration.StorehouseAccess, fileName, ImBackendConsts.StorehousePasswordDef, model.AlgorithmPool,
                model.Configuration.ActionServiceListenerTemplate);
            model.Configuration.LastOpenedStorehouseFileName = fileName;

            // ImUtils.OpenOrCreateStorehouse -> ApplicationModel.OpenStorehouse(false, default password) -> StorehouseModel.Open.
            IStorehouseProvider provider = ImBackendStorehouse.OpenStorehouse(model.Configuration.StorehouseAccess, model.Configuration.LastOpenedStorehouseFileName,
                ImBackendConsts.StorehousePasswordDef, model.AlgorithmPool.GetSerializer());
            var configuration = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(provider, SheafLocks.None);
            var clientManager = new ActionClientManager(provider, new Strings { typeof(ImClient).FullName }, model.AlgorithmPool, model.AlgorithmPool,
                model.Configuration.ActionProcessor, model.ActionClientHost);
            var serviceManager = new ActionServiceManager(provider, new Strings { typeof(ImService).FullName }, model.Configuration.ActionProcessor,
                model.ActionServiceHost, clientManager);
            try
            {
                var stopwatch = Stopwatch.StartNew();
                while (serviceManager.AreAllRegisteredAndListening() != ActionServiceManagerStates.Working && stopwatch.Elapsed.TotalSeconds < 30)
                    Thread.Sleep(100);
                Assert.Equal(ActionServiceManagerStates.Working, serviceManager.AreAllRegisteredAndListening());
                using (var client = new System.Net.Sockets.TcpClient())
                    client.Connect("localhost", configuration.ActionServiceListeners.GetMostRecent().ProcessingPort);
            }
            finally
            {
                // StorehouseModel.Close: the managers stop, the draft and the entropy are kept.
                clientManager.Stop();
                serviceManager.Stop();
            }
            ImBackendStorehouse.SaveDraftLetterMessage(provider, "Until later");
            StorehouseUtils.UpdateEntropy(provider);
            // ApplicationModel.Close.
            model.Configuration.Save();

            Assert.Equal(fileName, ImConfiguration.Load().LastOpenedStorehouseFileName);
            Assert.Equal("Until later", StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(provider, SheafLocks.None).DraftLetterMessage);
        }
    }
}
