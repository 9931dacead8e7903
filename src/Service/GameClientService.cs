/*
 * Launches the local battle client executable with the client data path, tracks whether it is
 * running, and signals it to reload data after a successful compile. Each run reads the process
 * output on a worker thread until the output closes, then returns the state to Stopped unless a
 * newer run has taken its place.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

using BattleTestUtility.Common;

using static BattleTestUtility.Common.Constants;

namespace BattleTestUtility.Service
{
    class GameClientService : BaseService
    {
        String BattleClientDir;

        Process _clientProc;

        GameClientState _state;
        /// <summary>
        /// Unlike the server state, this can only be set inside the class; every assignment emits,
        /// even of an unchanged value.
        /// </summary>
        public GameClientState State {
            get => _state;
            private set {
                _state = value;
                OnStateChanged();
            }
        }

        private void OnStateChanged() {
            GetService<EventService>().Emit(Events.GameClient_STATE_CHANGED, _state);
        }

        internal override void OnServiceReady() {
            BattleClientDir = Config.Inst.ClientFolderPath;
            GetService<EventService>().On<LubanDataState>(Events.LubanData_STATE_CHANGED, OnDataStateChanged);
        }

        /// <summary>
        /// Only Updated triggers a reload; Loaded, Compiling and Error are ignored.
        /// </summary>
        private void OnDataStateChanged(LubanDataState state) {
            if (state == LubanDataState.Updated) ReloadClientData();
        }

        /// <summary>
        /// Kills and then waits for exit, so when RunClient calls this the old process is gone
        /// before the new one is launched.
        /// </summary>
        internal void StopClient() {
            if (_clientProc != null) {
                _clientProc.Kill();
                _clientProc.WaitForExit();
                _clientProc = null;
            }
        }

        internal async void RunClient() {
            var battleClientPath = Path.Combine(BattleClientDir, "DorraTo-BattleTest.exe");
            StopClient();
            // Disposed when the method ends, after the read loop has finished.
            using var proc = new Process
            {
                StartInfo =
                {
                    FileName = battleClientPath,
                    Arguments = "-p \"" + Config.Inst.LubanDataClientPath + "\"",
                    WorkingDirectory = BattleClientDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = false,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                }
            };
            _clientProc = proc;
            
            // Running is set before the process has started, so a launch failure holds this state
            // until the run ends below as Stopped.
            State = GameClientState.Running;
            await Task.Run(()=>{
                try {
                    proc.Start();
                } catch (Win32Exception e) {
                    Console.WriteLine(e.Message);
                    return;
                }
                while (!proc.StandardOutput.EndOfStream) {
                    Console.WriteLine(proc.StandardOutput.ReadLine());
                }
            });
            // Runs only after the output stream closes or the start failed; after a StopClient
            // and RunClient, the newer run keeps the field and its state.
            if (_clientProc == proc) _clientProc = null;
            if (_clientProc == null) State = GameClientState.Stopped;
        }

        /// <summary>
        /// Creates, or empties, a file named reload in the client data folder, the same folder
        /// passed to the client with -p, and closes the handle at once.
        /// </summary>
        private void ReloadClientData() {
            File.Create(Path.Combine(Config.Inst.LubanDataClientPath, "reload")).Close();
        }

        internal override void PreDestroy() {
            StopClient();
        }
    }
}
