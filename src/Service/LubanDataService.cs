/*
 * Tracks the state of the spreadsheet data folder and compiles it by running batch scripts from
 * its Configs subfolder. A directory-change event sets the folder and marks the data Loaded;
 * CompileExcel runs the client script and, only if that succeeds, the server script, ending in
 * Updated or Error. Each state change is emitted as an event, which the server and client services
 * use to reload data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

using BattleTestUtility.Common;

using static BattleTestUtility.Common.Constants;

namespace BattleTestUtility.Service
{
    class LubanDataService : BaseService
    {
        String lubanDir = null;
        String configDir = null;
        LubanDataState state = LubanDataState.NotReady;

        internal override void OnServiceReady() {
            GetService<EventService>().On<string>(Events.LubanData_DIR_CHANGED, OnDataDirChanged);
        }

        private void OnDataDirChanged(string dir) {
            lubanDir = dir;
            LoadLuban();
        }

        private void LoadLuban() {
            configDir = Path.Combine(lubanDir, "Configs");
            SetState(LubanDataState.Loaded);
        }

        /// <summary>
        /// Emits only on an actual change, so setting Loaded twice in a row raises one event.
        /// </summary>
        private void SetState(LubanDataState state) {
            if (this.state != state) {
                this.state = state;
                GetService<EventService>().Emit(Events.LubanData_STATE_CHANGED, state);
            }
        }

        /// <summary>
        /// Returns the output from the first line containing the fail marker onward, one line per
        /// entry; an empty string means no such line was seen, which the caller treats as success.
        /// </summary>
        async Task<String> CompileExcel(String bat) {
            String batPath = Path.Combine(configDir, bat);
            using var proc = new Process {
                StartInfo = {
                    FileName = batPath,
                    WorkingDirectory = configDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                }
            };

            return await Task.Run(() => {
                proc.Start();
                String outp = "";
                bool failOutp = false;
                while (!proc.StandardOutput.EndOfStream) {
                    String line = proc.StandardOutput.ReadLine();
                    Console.WriteLine(line);
                    if (line.IndexOf("GenJob fail") != -1) {
                        failOutp = true;
                    }
                    if (failOutp) {
                        outp += line + Environment.NewLine;
                    }
                    // Killing the script at either end marker closes its output, which ends the
                    // loop without waiting for the script to exit by itself.
                    if (line.IndexOf("== succ ==") != -1 || line.IndexOf("== fail ==") != -1) {
                        proc.Kill();
                    }
                }
                if (failOutp) {
                    return outp;
                }else {
                    return "";
                }
            });
        }

        /// <summary>
        /// Compiling is set before the first await, so listeners see it at once; a failed client
        /// build returns before the server script runs.
        /// </summary>
        public async void CompileExcel() {
            SetState(LubanDataState.Compiling);
            String errMsg = await CompileExcel("gen_client.bat");
            if (!String.IsNullOrEmpty(errMsg)) {
                SetState(LubanDataState.Error);
                MessageBox.Show(errMsg, "编译错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            errMsg = await CompileExcel("gen_server.bat");
            if (!String.IsNullOrEmpty(errMsg)) {
                SetState(LubanDataState.Error);
                MessageBox.Show(errMsg, "编译错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SetState(LubanDataState.Updated);
            MessageBox.Show("编译成功", "编译完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
