/*
 * Starts the battle server as a Java process from the configured server folder, follows its output
 * to decide when it is running, and asks it to reload data tables after a successful compile.
 * RunServer launches the process and reads its output on a worker thread, passing each line to the
 * console and to the caller's callback; StopServer and PreDestroy kill it. Every assignment to
 * State is emitted as a state-change event. A data Updated event triggers a blocking HTTP reload
 * request to the local server, after which the state becomes Updated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

using BattleTestUtility.Common;

using static BattleTestUtility.Common.Constants;

namespace BattleTestUtility.Service
{
    class BattleServerService : BaseService
    {
        /// <summary>
        /// Read once from config in OnServiceReady; RunServer builds its paths from it, so
        /// RunServer must not run before services are ready.
        /// </summary>
        String BattleServerDir;

        BattleServerState _state;
        /// <summary>
        /// The setter emits on every assignment, even when the value is unchanged, so each matching
        /// output line raises another Running event.
        /// </summary>
        public BattleServerState State {
            get => _state;
            set {
                _state = value;
                OnStateChanged();
            }
        }

        /// <summary>
        /// The process of the current run; a finished run clears it only if it still holds that
        /// run's own process, which is how an older run knows it was replaced.
        /// </summary>
        Process serverProc = null;

        internal override void OnServiceReady() {
            BattleServerDir = Config.Inst.ServerFolderPath;
            // The payload of this event is the LubanDataState emitted by the data service.
            GetService<EventService>().On<LubanDataState>(Events.LubanData_STATE_CHANGED, OnDataStateChanged);
        }

        /// <summary>
        /// Only a server that has reached Running, or has answered a reload before (Updated), is
        /// told to reload; a server still starting will read the fresh tables from disk when it
        /// loads them.
        /// </summary>
        void OnDataStateChanged(LubanDataState state) {
            // Example: Compiling or Error from the data service is ignored, and so is Updated
            // while the server is Stopped, Starting or Error.
            if (state == LubanDataState.Updated
                && (State == BattleServerState.Running || State == BattleServerState.Updated)) {
                // reload data in server
                var request = WebRequest.CreateHttp("http://localhost:8881/battle/local/reload_data");
                // GetResponse blocks the thread that raised the event until the server answers; a
                // refused connection or an error status throws WebException, which is not caught
                // here and leaves State unchanged.
                var response = request.GetResponse();
                // The response body is read as UTF-8 and only printed to the console.
                var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                String text = reader.ReadToEnd();
                reader.Close();
                response.Close();
                // Updated keeps the server eligible for the next reload, because the condition
                // above accepts it as well as Running.
                State = BattleServerState.Updated;
                Console.WriteLine(text);
            }
        }
        internal override void PreDestroy() {
            // Called from ServiceManager.OnDestroy, so the Java process is killed when the
            // services shut down.
            StopServer();
        }

        internal void StopServer() {
            // Kill is sent without waiting for exit, and State is not set here; clearing the field
            // makes the read loop's tail in RunServer find null and set Stopped.
            serverProc?.Kill();
            serverProc = null;
        }

        internal void OnStateChanged() {
            // Emit is called on whichever thread assigned State, including the worker thread of
            // the read loop.
            GetService<EventService>().Emit(Events.BattleServer_STATE_CHANGED, _state);
        }

        /// <summary>
        /// Because this is async void, the caller gets control back at the first await with State
        /// already Starting, and cannot await the run or catch errors raised after it; progress is
        /// reported only through state events and onServerLog.
        /// </summary>
        internal async void RunServer(Action<String> onServerLog) {
            // The JDK is taken from inside the server folder, not from PATH.
            var javaExePath = Path.Combine(BattleServerDir, "jdks/bin/java.exe");
            // A server already running is killed first; its old read loop ends on its own process
            // and leaves the field and the state to the new run.
            if (serverProc != null) serverProc.Kill();
            // The classpath entries are relative, so they resolve against WorkingDirectory, the
            // server folder, and the table directory system property points the server at the
            // compiled server data. The process is disposed when the method ends, after its output
            // has been read to the end.
            using var proc = new Process
            {
                StartInfo =
                {
                    FileName = javaExePath,
                    Arguments = "-server -Xms64m -Xmx300m -DGameDataGameService.cfg-table.dir=\""
                    + Config.Inst.LubanDataServerPath + "\" "
                    + "-classpath " 
                    + ".\\BattleServer-0.0.1-SNAPSHOT.jar;" 
                    + ".\\lib\\amqp-client-5.14.2.jar;" 
                    + ".\\lib\\antlr-2.7.7.jar;" 
                    + ".\\lib\\antlr-runtime-3.4.jar;" 
                    + ".\\lib\\aspectjweaver-1.9.7.jar;" 
                    + ".\\lib\\BattleAttrLib-1.0-SNAPSHOT.jar;" 
                    + ".\\lib\\bcpkix-jdk15on-1.68.jar;" 
                    + ".\\lib\\bcprov-jdk15on-1.68.jar;" 
                    + ".\\lib\\byte-buddy-1.12.12.jar;" 
                    + ".\\lib\\cache-api-1.1.1.jar;" 
                    + ".\\lib\\CommonGameData-1.0-SNAPSHOT.jar;" 
                    + ".\\lib\\CommonLib-1.0.0-RELEASE.jar;" 
                    + ".\\lib\\commons-beanutils-20030211.134440.jar;" 
                    + ".\\lib\\commons-codec-1.15.jar;" 
                    + ".\\lib\\commons-collections-3.2.jar;" 
                    + ".\\lib\\commons-configuration-1.10.jar;" 
                    + ".\\lib\\commons-fileupload-1.4.jar;" 
                    + ".\\lib\\commons-io-2.2.jar;" 
                    + ".\\lib\\commons-jxpath-1.3.jar;" 
                    + ".\\lib\\commons-lang-2.6.jar;" 
                    + ".\\lib\\commons-math-2.2.jar;" 
                    + ".\\lib\\commons-primitives-1.0.jar;" 
                    + ".\\lib\\eureka-client-1.10.17.jar;" 
                    + ".\\lib\\eureka-core-1.10.17.jar;" 
                    + ".\\lib\\evictor-1.0.0.jar;" 
                    + ".\\lib\\feign-core-11.8.jar;" 
                    + ".\\lib\\feign-form-3.8.0.jar;" 
                    + ".\\lib\\feign-form-spring-3.8.0.jar;" 
                    + ".\\lib\\feign-slf4j-11.8.jar;" 
                    + ".\\lib\\framework-1.0.0-Release.jar;" 
                    + ".\\lib\\GameCfgTable-1.0-SNAPSHOT.jar;" 
                    + ".\\lib\\gson-2.9.0.jar;" 
                    + ".\\lib\\guava-19.0.jar;" 
                    + ".\\lib\\guice-4.1.0.jar;" 
                    + ".\\lib\\httpclient-4.5.13.jar;" 
                    + ".\\lib\\httpcore-4.4.15.jar;" 
                    + ".\\lib\\jackson-annotations-2.13.3.jar;" 
                    + ".\\lib\\jackson-core-2.13.3.jar;" 
                    + ".\\lib\\jackson-databind-2.13.3.jar;" 
                    + ".\\lib\\jackson-dataformat-yaml-2.13.3.jar;" 
                    + ".\\lib\\jackson-datatype-jdk8-2.13.3.jar;" 
                    + ".\\lib\\jackson-datatype-jsr310-2.13.3.jar;" 
                    + ".\\lib\\jackson-module-parameter-names-2.13.3.jar;" 
                    + ".\\lib\\jakarta.annotation-api-1.3.5.jar;" 
                    + ".\\lib\\jakarta.persistence-api-2.2.3.jar;" 
                    + ".\\lib\\javax.inject-1.jar;" 
                    + ".\\lib\\jboss-marshalling-2.0.11.Final.jar;" 
                    + ".\\lib\\jboss-marshalling-river-2.0.11.Final.jar;" 
                    + ".\\lib\\jettison-1.4.0.jar;" 
                    + ".\\lib\\joda-time-2.3.jar;" 
                    + ".\\lib\\jodd-bean-5.1.6.jar;" 
                    + ".\\lib\\jodd-core-5.1.6.jar;" 
                    + ".\\lib\\jsr311-api-1.1.1.jar;" 
                    + ".\\lib\\jul-to-slf4j-1.7.36.jar;" 
                    + ".\\lib\\lettuce-core-6.1.9.RELEASE.jar;" 
                    + ".\\lib\\log4j-api-2.17.2.jar;" 
                    + ".\\lib\\log4j-to-slf4j-2.17.2.jar;" 
                    + ".\\lib\\logback-classic-1.2.11.jar;" 
                    + ".\\lib\\logback-core-1.2.11.jar;" 
                    + ".\\lib\\lombok-1.18.24.jar;" 
                    + ".\\lib\\mina-core-2.0.1.jar;" 
                    + ".\\lib\\mxparser-1.2.2.jar;" 
                    + ".\\lib\\netflix-eventbus-0.3.0.jar;" 
                    + ".\\lib\\netflix-infix-0.3.0.jar;" 
                    + ".\\lib\\netty-buffer-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-codec-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-codec-dns-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-common-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-handler-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-resolver-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-resolver-dns-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-transport-4.1.79.Final.jar;" 
                    + ".\\lib\\netty-transport-native-unix-common-4.1.79.Final.jar;" 
                    + ".\\lib\\protobuf-java-3.21.1.jar;" 
                    + ".\\lib\\reactive-streams-1.0.4.jar;" 
                    + ".\\lib\\reactor-core-3.4.21.jar;" 
                    + ".\\lib\\reactor-extra-3.4.8.jar;" 
                    + ".\\lib\\redisson-3.17.3.jar;" 
                    + ".\\lib\\rxjava-3.0.12.jar;" 
                    + ".\\lib\\servo-core-0.12.21.jar;" 
                    + ".\\lib\\slf4j-api-1.7.36.jar;" 
                    + ".\\lib\\snakeyaml-1.30.jar;" 
                    + ".\\lib\\spring-amqp-2.4.6.jar;" 
                    + ".\\lib\\spring-aop-5.3.22.jar;" 
                    + ".\\lib\\spring-beans-5.3.22.jar;" 
                    + ".\\lib\\spring-boot-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-autoconfigure-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-configuration-processor-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-amqp-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-aop-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-cache-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-data-redis-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-json-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-logging-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-tomcat-2.7.2.jar;" 
                    + ".\\lib\\spring-boot-starter-web-2.7.2.jar;" 
                    + ".\\lib\\spring-cloud-commons-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-context-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-loadbalancer-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-netflix-eureka-client-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-openfeign-core-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-starter-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-starter-loadbalancer-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-starter-netflix-eureka-client-3.1.3.jar;" 
                    + ".\\lib\\spring-cloud-starter-openfeign-3.1.3.jar;" 
                    + ".\\lib\\spring-context-5.3.22.jar;" 
                    + ".\\lib\\spring-context-support-5.3.22.jar;" 
                    + ".\\lib\\spring-core-5.3.22.jar;" 
                    + ".\\lib\\spring-data-commons-2.7.2.jar;" 
                    + ".\\lib\\spring-data-keyvalue-2.7.2.jar;" 
                    + ".\\lib\\spring-data-redis-2.7.2.jar;" 
                    + ".\\lib\\spring-expression-5.3.22.jar;" 
                    + ".\\lib\\spring-jcl-5.3.22.jar;" 
                    + ".\\lib\\spring-messaging-5.3.22.jar;" 
                    + ".\\lib\\spring-oxm-5.3.22.jar;" 
                    + ".\\lib\\spring-rabbit-2.4.6.jar;" 
                    + ".\\lib\\spring-retry-1.3.3.jar;" 
                    + ".\\lib\\spring-security-crypto-5.7.2.jar;" 
                    + ".\\lib\\spring-security-rsa-1.0.10.RELEASE.jar;" 
                    + ".\\lib\\spring-tx-5.3.22.jar;" 
                    + ".\\lib\\spring-web-5.3.22.jar;" 
                    + ".\\lib\\spring-webmvc-5.3.22.jar;" 
                    + ".\\lib\\stax2-api-4.2.1.jar;" 
                    + ".\\lib\\stringtemplate-3.2.1.jar;" 
                    + ".\\lib\\tomcat-embed-core-9.0.65.jar;" 
                    + ".\\lib\\tomcat-embed-el-9.0.65.jar;" 
                    + ".\\lib\\tomcat-embed-websocket-9.0.65.jar;" 
                    + ".\\lib\\woodstox-core-6.2.1.jar;" 
                    + ".\\lib\\xmlpull-1.1.3.1.jar;" 
                    + ".\\lib\\xstream-1.4.18.jar; " 
                    + "com.dorrato.battleserver.BattleServerApplication " 
                    + " --spring.profiles.active=tiny",
                    WorkingDirectory = BattleServerDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                }
            };
            // Stored before starting, so StopServer or a new RunServer can reach this process
            // while it is still loading.
            serverProc = proc;

            // Starting is emitted before the process exists; it becomes Running only when the
            // output shows the tables loaded.
            State = BattleServerState.Starting;
            await Task.Run(() => {
                // Start runs on the worker thread; a missing java.exe ends the run below as
                // Stopped, with the reason in the log.
                try {
                    proc.Start();
                } catch (Win32Exception e) {
                    onServerLog?.Invoke(e.Message);
                    // Returning here skips the read loop; after the await the field still holds
                    // this process, so it is cleared and State becomes Stopped.
                    return;
                }
                // EndOfStream blocks until a line or the end of output is available, so this loop
                // holds the worker thread for the whole life of the server.
                while (!proc.StandardOutput.EndOfStream) {
                    String line = proc.StandardOutput.ReadLine();
                    // Example: the line reporting a successful table load moves Starting to
                    // Running; any other line leaves State as it is.
                    if (line.IndexOf("GameData Table Load Successful!") != -1) {
                        State = BattleServerState.Running;
                    }
                    Console.WriteLine(line);
                    // The callback runs on the thread-pool thread, once per line and in arrival
                    // order.
                    onServerLog?.Invoke(line);
                }
            });
            // Reached once standard output hits end of stream, which in practice means the
            // process has exited or been killed, or once the start failed. A newer run keeps the
            // field and its state.
            if (serverProc == proc) serverProc = null;
            // After StopServer the field is already null, so the killed run still ends as Stopped.
            if (serverProc == null) State = BattleServerState.Stopped;
        }
    }
}
