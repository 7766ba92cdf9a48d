// Stand-in for the Microsoft.Shell single-instance helper (not served by any registry). The first
// instance of a program holds a named mutex and listens on a named pipe; a later instance hands its
// command line to the first over that pipe and returns false, and the first calls
// SignalExternalCommandLineArgs on its UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _singleInstanceMutex;
        private static string _pipeName;
        private static volatile bool _listening;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            _pipeName = uniqueName + ":" + Environment.UserName;
            bool firstInstance;
            _singleInstanceMutex = new Mutex(true, _pipeName, out firstInstance);
            if (firstInstance)
            {
                _listening = true;
                new Thread(Listen) { IsBackground = true, Name = "SingleInstance" }.Start();
            }
            else
            {
                SignalFirstInstance(Environment.GetCommandLineArgs());
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            _listening = false;
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.Close();
                _singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client))
                    {
                        foreach (var arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                // The first instance is not listening (it is stopping): the command line is dropped.
            }
        }

        private static void Listen()
        {
            while (_listening)
            {
                try
                {
                    var args = new List<string>();
                    using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                args.Add(line);
                            }
                        }
                    }
                    var application = Application.Current;
                    if (_listening && application != null)
                    {
                        application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
