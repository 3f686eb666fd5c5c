// Stand-in for the Integrator desktop app (Integrator.exe) and the phone system behind it, which these machines lack.
//   Integrator.exe --install                                   records this folder as the driver's InstallLocation
//   Integrator.exe --tapiconfiguration --settingsfile="FILE"   edits the line's settings from the console
//   Integrator.exe --pipename=NAME --settingsfile="FILE"       runs the line on the driver's pipe until the pipe closes
// The far end of the line is calls.txt beside FILE: each line appended while it runs says
//   ring NUMBER [NAME]   a call rings in
//   answer NUMBER        the called party answers
//   hangup NUMBER        the other party hangs up
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UC.Common.Extensibility.Pipes.DTO;

namespace Integrator {
    internal static class Program {
        private static readonly string[] SettingNames = { "Tapi.DeviceNumber", "Tapi.DeviceName", "Tapi.EndpointName", "MakeCallUrl" };

        private static int Main(string[] args) {
            string Option(string name) => args.Where(a => a.StartsWith($"--{name}=")).Select(a => a.Substring(name.Length + 3).Trim('"')).FirstOrDefault();
            var settingsFile = Option("settingsfile");
            if (args.Contains("--install")) {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Integrator Tapi Driver", "InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
                Console.WriteLine($"InstallLocation: {AppDomain.CurrentDomain.BaseDirectory}");
            } else if (args.Contains("--tapiconfiguration") && settingsFile != null) {
                EditSettings(settingsFile);
            } else if (Option("pipename") != null && settingsFile != null) {
                new Line(ReadSettings(settingsFile), Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsFile)), "calls.txt")).Run(Option("pipename"));
            } else {
                Console.Error.WriteLine("Integrator.exe --install | --tapiconfiguration --settingsfile=\"FILE\" | --pipename=NAME --settingsfile=\"FILE\"");
                return 1;
            }
            return 0;
        }

        private static JObject ReadSettings(string file) {
            var text = File.Exists(file) ? File.ReadAllText(file) : "";
            return text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
        }

        private static void EditSettings(string file) {
            var settings = ReadSettings(file);
            foreach (var name in SettingNames) {
                Console.Write($"{name} [{settings.Value<string>(name)}]: ");
                var value = Console.ReadLine();
                if (!string.IsNullOrEmpty(value)) {
                    settings[name] = value;
                }
            }
            File.WriteAllText(file, settings.ToString());
            Console.WriteLine($"Saved {file}");
        }

        // The line and its calls, as the phone system keeps them.
        private class Line {
            private readonly JObject _settings;
            private readonly string _farEndFile;
            private readonly List<CallDto> _calls = new List<CallDto>();
            private readonly object _lock = new object();
            private StreamWriter _writer;
            private int _lastId;
            private long _farEndRead;

            public Line(JObject settings, string farEndFile) {
                _settings = settings;
                _farEndFile = farEndFile;
            }

            public void Run(string pipeName) {
                _farEndRead = File.Exists(_farEndFile) ? new FileInfo(_farEndFile).Length : 0;
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) {
                    pipe.Connect(10000);
                    _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    new Thread(WatchFarEnd) { IsBackground = true }.Start();
                    var reader = new StreamReader(pipe, Encoding.UTF8);
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        var request = JsonConvert.DeserializeObject<RequestDto>(line);
                        lock (_lock) {
                            OnRequest(request.Command, _calls.FirstOrDefault(c => c.Id == request.Payload.CallId), request.Payload.Number);
                        }
                    }
                }
            }

            private void OnRequest(string command, CallDto call, string number) {
                if (command == "MakeCall") {
                    var url = _settings.Value<string>("MakeCallUrl");
                    if (!string.IsNullOrEmpty(url)) {
                        var answer = new MakeCallThroughUiDto();
                        answer.Payload.Url = string.Format(url, number);
                        Send(answer);
                        return;
                    }
                    _calls.Add(new CallDto {
                        Id = $"call{++_lastId}", CallerTel = _settings.Value<string>("Tapi.DeviceNumber"), CallerName = _settings.Value<string>("Tapi.DeviceName"),
                        CalledTel = number, Direction = CallDirection.OUTBOUND, CallState = CallState.DIALING
                    });
                } else if (call == null) {
                    return;
                } else if (command == "Answer" && call.CallState == CallState.RINGING || command == "Unhold" && call.CallState == CallState.HOLD) {
                    call.CallState = CallState.CONNECTED;
                } else if (command == "Hold" && call.CallState == CallState.CONNECTED) {
                    call.CallState = CallState.HOLD;
                } else if (command == "Hangup") {
                    Disconnect(call);
                    return;
                } else if (command == "Deflect" || command == "TransferBlind") {
                    _calls.Remove(call);
                } else if (command == "TransferComplete") {
                    _calls.RemoveAll(c => c == call || c.CallState == CallState.HOLD);
                } else {
                    return;
                }
                SendCalls();
            }

            private void OnFarEnd(string[] words) {
                var call = _calls.FirstOrDefault(c => (c.Direction == CallDirection.INBOUND ? c.CallerTel : c.CalledTel) == words.ElementAtOrDefault(1));
                if (words[0] == "ring" && words.Length > 1) {
                    _calls.Add(new CallDto {
                        Id = $"call{++_lastId}", CallerTel = words[1], CallerName = words.ElementAtOrDefault(2),
                        CalledTel = _settings.Value<string>("Tapi.DeviceNumber"), CalledName = _settings.Value<string>("Tapi.DeviceName"),
                        Direction = CallDirection.INBOUND, CallState = CallState.RINGING
                    });
                    SendCalls();
                } else if (words[0] == "answer" && call?.CallState == CallState.DIALING) {
                    call.CallState = CallState.CONNECTED;
                    SendCalls();
                } else if (words[0] == "hangup" && call != null) {
                    Disconnect(call);
                }
            }

            private void Disconnect(CallDto call) {
                call.CallState = CallState.DISCONNECTED;
                SendCalls();
                _calls.Remove(call);
                SendCalls();
            }

            private void SendCalls() {
                var onHold = _calls.Any(c => c.CallState == CallState.HOLD);
                foreach (var call in _calls) {
                    call.CallActions = call.CallState switch {
                        CallState.RINGING => CallAction.ANSWER | CallAction.DEFLECT | CallAction.HANGUP,
                        CallState.DIALING => CallAction.HANGUP,
                        CallState.CONNECTED => CallAction.HANGUP | CallAction.HOLD | CallAction.DTMF | CallAction.TRANSFER_BLIND | CallAction.TRANSFER_CONSULT
                                               | (onHold ? CallAction.TRANSFER_COMPLETE : CallAction.NONE),
                        CallState.HOLD => CallAction.UNHOLD | CallAction.HANGUP,
                        _ => CallAction.NONE
                    };
                }
                var message = new CallsResponseDto();
                message.Payload.Calls = _calls;
                Send(message);
            }

            private void Send(object message) {
                _writer.WriteLine(JsonConvert.SerializeObject(message));
            }

            // Reads the lines appended to calls.txt while the line runs.
            private void WatchFarEnd() {
                var pending = "";
                while (true) {
                    Thread.Sleep(100);
                    if (!File.Exists(_farEndFile) || new FileInfo(_farEndFile).Length <= _farEndRead) {
                        continue;
                    }
                    using (var stream = new FileStream(_farEndFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        var bytes = new byte[stream.Length - _farEndRead];
                        stream.Seek(_farEndRead, SeekOrigin.Begin);
                        _farEndRead += stream.Read(bytes, 0, bytes.Length);
                        pending += Encoding.UTF8.GetString(bytes);
                    }
                    var lines = pending.Split('\n');
                    pending = lines.Last();
                    foreach (var line in lines.Take(lines.Length - 1).Where(l => l.Trim().Length > 0)) {
                        lock (_lock) {
                            OnFarEnd(line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries));
                        }
                    }
                }
            }
        }
    }
}
