using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    /// <summary>
    /// The application of a single-instance program: it receives the arguments of a later launch.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Window messages for NativeMethods.MessageHandler.
    /// </summary>
    public enum WM
    {
    }

    /// <summary>
    /// Lets only one copy of the program run per user. The first launch owns a named mutex and
    /// listens on a named pipe; a later launch sends its command line over the pipe and ends. The
    /// first copy hands those arguments to its application's SignalExternalCommandLineArgs on the UI
    /// thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static string channelName;
        private static Thread listener;
        private static NamedPipeServerStream server;
        private static volatile bool stopping;

        /// <summary>
        /// True for the first launch. A later launch gets false after its arguments went to the
        /// first one.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            channelName = applicationIdentifier + ":SingleInstanceIPCChannel";

            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                stopping = false;
                listener = new Thread(Listen) { IsBackground = true, Name = "SingleInstance" };
                listener.Start();
            }
            else
            {
                SignalFirstInstance(GetCommandLineArgs());
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            stopping = true;
            try
            {
                if (server != null)
                    server.Dispose();
            }
            catch (Exception)
            {
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static IList<string> GetCommandLineArgs()
        {
            try
            {
                // The shell's own splitting of the command line, as the program was started.
                return NativeMethods.CommandLineToArgvW(Environment.CommandLine);
            }
            catch (Exception)
            {
                return Environment.GetCommandLineArgs();
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (BinaryWriter writer = new BinaryWriter(client))
                    {
                        writer.Write(args.Count);
                        foreach (string arg in args)
                            writer.Write(arg ?? "");
                    }
                }
            }
            catch (Exception)
            {
                // The first copy is closing or not listening: the arguments are dropped.
            }
        }

        private static void Listen()
        {
            while (!stopping)
            {
                try
                {
                    using (server = new NamedPipeServerStream(channelName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        List<string> args = new List<string>();
                        using (BinaryReader reader = new BinaryReader(server))
                        {
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; i++)
                                args.Add(reader.ReadString());
                        }
                        ActivateFirstInstance(args);
                    }
                }
                catch (Exception)
                {
                    if (stopping)
                        return;
                }
            }
        }

        private static void ActivateFirstInstance(IList<string> args)
        {
            Application app = Application.Current;
            if (app == null)
                return;
            app.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                TApplication first = Application.Current as TApplication;
                if (first != null)
                    first.SignalExternalCommandLineArgs(args);
            }));
        }
    }
}
