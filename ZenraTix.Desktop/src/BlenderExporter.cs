/*
 * Captures a stream of phone orientation and position samples as numbered keyframes and passes
 * them to an external 3D tool, along with a phone model file and an optional screen video, so the
 * tool can build a scene file. A recording runs through StartRecording, then repeated RecordFrame
 * calls, then StopRecording, and those three share the keyframe list, the stopwatch and the frame
 * counter. ExportBundle first locates the tool executable, the export script and the model. It
 * substitutes synthetic motion when too little was recorded, writes everything as JSON to a
 * temporary file and runs the tool without a window on that file. On success it opens the new
 * scene in the tool and returns its path; on any failure it returns null and sets a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Media3D;
using System.Linq;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using static ZenraTix.Desktop.PhoneScene;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// Holds one recording at a time: starting a new one discards the previous keyframes. Exporting
    /// works on a copy of the list, so a later restart cannot change data already being serialized.
    /// </summary>
    internal sealed class BlenderExporter
    {
        // =====================================================================
        // STATE
        // =====================================================================
        private bool isRecording = false;
        /// <summary>
        /// Owned by this instance and exposed only as a count; ExportBundle copies it and never
        /// hands it out.
        /// </summary>
        private readonly List<MotionKeyframe> recordedKeyframes = new List<MotionKeyframe>();
        /// <summary>
        /// Gives each keyframe its time in seconds since StartRecording.
        /// </summary>
        private readonly Stopwatch recordStopwatch = new Stopwatch();
        /// <summary>
        /// 1-based number of the last recorded sample; 0 means nothing has been recorded since the
        /// last start.
        /// </summary>
        private int currentFrameIndex = 0;

        public bool IsRecording => isRecording;
        /// <summary>
        /// Keeps its value after StopRecording, because Stop pauses the stopwatch and does not
        /// reset it.
        /// </summary>
        public TimeSpan RecordingDuration => recordStopwatch.Elapsed;
        public int RecordedFrameCount => recordedKeyframes.Count;
        /// <summary>
        /// Checked for existence only at export time, not when it is assigned.
        /// </summary>
        public string ImportedScreenVideoPath { get; set; } = null;

        /// <summary>
        /// One sample: frame number, seconds since start, rotation as a quaternion (x, y, z, w) and
        /// position. The property names match the keys written to the export JSON.
        /// </summary>
        public class MotionKeyframe
        {
            public int frame { get; set; }
            public double time { get; set; }
            public double qx { get; set; }
            public double qy { get; set; }
            public double qz { get; set; }
            public double qw { get; set; }
            public double px { get; set; }
            public double py { get; set; }
            public double pz { get; set; }
        }

        // =====================================================================
        // RECORDING
        // =====================================================================
        public void StartRecording()
        {
            // Clearing happens here and not in StopRecording, so the last recording stays
            // available for export after stopping.
            recordedKeyframes.Clear();
            currentFrameIndex = 0;
            // Restart zeroes the stopwatch and starts it, so time left over from an earlier
            // recording is not carried into the new one.
            recordStopwatch.Restart();
            isRecording = true;
        }

        public void StopRecording()
        {
            isRecording = false;
            recordStopwatch.Stop();
        }

        public void RecordFrame(Quaternion rot, Vector3D pos)
        {
            // Samples that arrive while not recording are dropped silently, so a caller can feed
            // frames continuously.
            if (!isRecording) return;
            // Incrementing before use makes the first frame number 1, which matches the synthetic
            // generator's f + 1.
            currentFrameIndex++;

            recordedKeyframes.Add(new MotionKeyframe
            {
                frame = currentFrameIndex,
                time = recordStopwatch.Elapsed.TotalSeconds,
                qx = rot.X,
                qy = rot.Y,
                qz = rot.Z,
                qw = rot.W,
                px = pos.X,
                py = pos.Y,
                pz = pos.Z
            });
        }

        // =====================================================================
        // TEST MODE / FALLBACK KEYFRAME GENERATION
        // =====================================================================
        public static List<MotionKeyframe> GenerateTestMotionKeyframes(int totalFrames, double fps)
        {
            // Builds smooth synthetic motion. Each frame's angles and offsets are sums of sine and
            // cosine waves of the frame time, so the result is deterministic for a given count and
            // rate.
            var keyframes = new List<MotionKeyframe>();
            // Non-positive inputs fall back to 300 frames at 60 fps, which is five seconds of
            // motion.
            if (totalFrames <= 0) totalFrames = 300;
            if (fps <= 0) fps = 60.0;

            for (int f = 0; f < totalFrames; f++)
            {
                // Frame f sits at f / fps seconds; for example, at 60 fps frame 90 has t = 1.5.
                double t = f / fps;
                // Angles are in degrees, the unit the Quaternion axis-angle constructor takes. Yaw
                // swings within about ±17, pitch between -7 and 17, and roll within ±18.
                double yaw = Math.Sin(t * 1.8) * 14.0 + Math.Sin(t * 3.5) * 3.0;
                double pitch = Math.Cos(t * 1.2) * 12.0 + 5.0;
                double roll = Math.Sin(t * 0.9) * 18.0;

                // Position sways within ±0.35 on x, ±0.20 on y and ±0.25 on z.
                double px = Math.Sin(t * 1.1) * 0.35;   // metres
                double py = Math.Cos(t * 0.8) * 0.20;
                double pz = Math.Sin(t * 1.5) * 0.25;

                // Roll turns about Y, pitch about X and yaw about Z.
                var qRoll = new Quaternion(new Vector3D(0, 1, 0), roll);
                var qPitch = new Quaternion(new Vector3D(1, 0, 0), pitch);
                var qYaw = new Quaternion(new Vector3D(0, 0, 1), yaw);
                // The order of the product fixes how the three turns compose; a different order
                // gives a different orientation for the same angles.
                var combined = qRoll * qPitch * qYaw;
                // Normalizing keeps the stored quaternion at unit length.
                combined.Normalize();

                // Time here is the exact frame time, whereas recorded frames take their time from
                // the stopwatch and may be unevenly spaced.
                keyframes.Add(new MotionKeyframe
                {
                    frame = f + 1,
                    time = t,
                    qx = combined.X,
                    qy = combined.Y,
                    qz = combined.Z,
                    qw = combined.W,
                    px = px,
                    py = py,
                    pz = pz
                });
            }
            return keyframes;
        }

        // =====================================================================
        // BLENDER AUTO DETECTION
        // =====================================================================
        public static string FindBlenderExecutable()
        {
            // Fixed install paths are tried first: versioned folders from newest to oldest, then
            // the unversioned folder, then library folders on several drives, then the per-user
            // programs folder. The first file that exists wins.
            var candidates = new[]
            {
                @"C:\Program Files\Blender Foundation\Blender 5.2\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 5.1\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 5.0\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 4.4\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 4.3\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 4.2\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 4.1\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 4.0\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender 3.6\blender.exe",
                @"C:\Program Files\Blender Foundation\Blender\blender.exe",
                @"C:\Program Files (x86)\Steam\steamapps\common\Blender\blender.exe",
                @"C:\SteamLibrary\steamapps\common\Blender\blender.exe",
                @"D:\SteamLibrary\steamapps\common\Blender\blender.exe",
                @"E:\SteamLibrary\steamapps\common\Blender\blender.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Blender Foundation", "Blender", "blender.exe")
            };

            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
            }

            // Fallback: registry
            try
            {
                // Second source is a machine-wide registry key that names the install folder under
                // either of two value names. Any registry error is ignored and the search moves
                // on.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Blender Foundation\Blender"))
                {
                    if (key != null)
                    {
                        var installDir = key.GetValue("InstallDir") ?? key.GetValue("Path");
                        if (installDir != null)
                        {
                            var p = Path.Combine(installDir.ToString(), "blender.exe");
                            if (File.Exists(p)) return p;
                        }
                    }
                }
            }
            catch { }

            // PATH search
            try
            {
                // Last source: where.exe lists every match for the name on the PATH, one per line,
                // and only the first line is used.
                var psi = new ProcessStartInfo("where.exe", "blender")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    // Waits at most two seconds; if where.exe is still running after that, the
                    // PATH result is skipped.
                    if (proc != null && proc.WaitForExit(2000))
                    {
                        string output = proc.StandardOutput.ReadLine();
                        // Trim strips the line ending, and the path is accepted only if the file
                        // exists.
                        if (!string.IsNullOrEmpty(output) && File.Exists(output.Trim())) return output.Trim();
                    }
                }
            }
            catch { }

            // Null makes ExportBundle report that the executable was not found.
            return null;
        }

        public static string FindModelPath(PhoneModelType modelType)
        {
            string targetGlb;
            // The two test model types map to their own files; every other type falls back to the
            // default model name.
            switch (modelType)
            {
                case PhoneModelType.Test_iphone:
                    targetGlb = "iphone15.glb";
                    break;
                case PhoneModelType.Test_samsung:
                    targetGlb = "samsung.glb";
                    break;
                default:
                    targetGlb = "Apple.glb";
                    break;
            }

            // Candidate folders are tried in order: the executable folder, one and two levels
            // above it, the current working directory, then one absolute folder.
            var locations = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "3d Phones", targetGlb),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "3d Phones", targetGlb),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "desktop", "3d Phones", targetGlb),
                Path.Combine(Environment.CurrentDirectory, "desktop", "3d Phones", targetGlb),
                Path.Combine(Environment.CurrentDirectory, "3d Phones", targetGlb),
                Path.Combine(@"c:\Users\devuser\Documents\ChatGPT\WELREREN\desktop\3d Phones", targetGlb)
            };

            for (int i = 0; i < locations.Length; i++)
            {
                // GetFullPath resolves the .. segments, so the script receives an absolute path.
                if (File.Exists(locations[i])) return Path.GetFullPath(locations[i]);
            }

            // Fallback search for any .glb in those folders
            for (int i = 0; i < locations.Length; i++)
            {
                // The first folder that holds any .glb wins, even if that file is a different
                // model from the one requested. Which file comes first within a folder depends on
                // the order Directory.GetFiles returns.
                var dir = Path.GetDirectoryName(locations[i]);
                if (Directory.Exists(dir))
                {
                    var glbs = Directory.GetFiles(dir, "*.glb");
                    if (glbs.Length > 0) return Path.GetFullPath(glbs[0]);
                }
            }

            return null;
        }

        public static string FindBlenderExportScript()
        {
            // Uses the same kind of lookup as the model search but has no wildcard fallback: only
            // an exact blender_export.py counts, and null stops the export.
            var locations = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "blender_export.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blender_export.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "scripts", "blender_export.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "scripts", "blender_export.py"),
                Path.Combine(Environment.CurrentDirectory, "scripts", "blender_export.py"),
                @"c:\Users\devuser\Documents\ChatGPT\WELREREN\scripts\blender_export.py"
            };
            for (int i = 0; i < locations.Length; i++)
            {
                if (File.Exists(locations[i])) return Path.GetFullPath(locations[i]);
            }
            return null;
        }

        public static string GetDefaultExportsDirectory()
        {
            // Personal is the user's Documents folder. The export folder is created on first use,
            // and CreateDirectory also creates the intermediate folder.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string folder = Path.Combine(docs, "ZenraTix", "Exports");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        // =====================================================================
        // SERIALIZE + EXPORT
        // =====================================================================
        public string ExportBundle(PhoneModelType modelType, bool isTestMode, out string errorMessage)
        {
            // Each check below returns null with a message, so the executable, the script and the
            // model must all be found before any file is written.
            errorMessage = null;
            string blenderExe = FindBlenderExecutable();
            if (string.IsNullOrEmpty(blenderExe))
            {
                errorMessage = "Blender executable was not found. Please verify Blender is installed.";
                return null;
            }

            string scriptPath = FindBlenderExportScript();
            if (string.IsNullOrEmpty(scriptPath))
            {
                errorMessage = "blender_export.py script was not found.";
                return null;
            }

            string modelPath = FindModelPath(modelType);
            if (string.IsNullOrEmpty(modelPath))
            {
                errorMessage = "3D phone model GLB was not found.";
                return null;
            }

            // Keyframes
            List<MotionKeyframe> exportKeyframes;
            // Test mode always uses the synthetic motion. So does a recording of fewer than two
            // frames, which cannot describe movement; that case gets five seconds at 60 fps.
            if (isTestMode || recordedKeyframes.Count < 2)
            {
                exportKeyframes = GenerateTestMotionKeyframes(300, 60.0);
            }
            else
            {
                // Copying means a later StartRecording that clears the list cannot alter what is
                // serialized.
                exportKeyframes = new List<MotionKeyframe>(recordedKeyframes);
            }

            string exportsDir = GetDefaultExportsDirectory();
            // Local time to the second goes into the file name, so exports made in different
            // seconds get distinct files.
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string outputBlendPath = Path.Combine(exportsDir, "ZenraTix_Capture_" + ts + ".blend");

            var payload = new Dictionary<string, object>();
            payload["model_path"] = modelPath;
            payload["model_type"] = modelType.ToString();
            // An unset or missing video is sent as an empty string rather than left out, so the
            // key is always present.
            payload["video_path"] = (!string.IsNullOrEmpty(ImportedScreenVideoPath) && File.Exists(ImportedScreenVideoPath)) ? ImportedScreenVideoPath : "";
            payload["output_blend_path"] = outputBlendPath;
            // The rate is fixed at 60 whatever the actual sample rate was; the per-keyframe time
            // values carry the real timing.
            payload["fps"] = 60;
            payload["is_test_mode"] = isTestMode;

            // Each keyframe becomes a dictionary, so the serializer writes plain JSON objects with
            // exactly these keys.
            var keyframeList = new List<Dictionary<string, object>>();
            for (int i = 0; i < exportKeyframes.Count; i++)
            {
                var kf = exportKeyframes[i];
                var d = new Dictionary<string, object>();
                d["frame"] = kf.frame;
                d["time"] = kf.time;
                d["qx"] = kf.qx;
                d["qy"] = kf.qy;
                d["qz"] = kf.qz;
                d["qw"] = kf.qw;
                d["px"] = kf.px;
                d["py"] = kf.py;
                d["pz"] = kf.pz;
                keyframeList.Add(d);
            }
            payload["keyframes"] = keyframeList;

            // The serializer's default length limit would reject long recordings, so it is raised
            // to int.MaxValue.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string jsonStr = ser.Serialize(payload);

            // A GUID in the name keeps separate exports from sharing one metadata file; the
            // finally block deletes it.
            string tempJson = Path.Combine(Path.GetTempPath(), "welreren_export_meta_" + Guid.NewGuid().ToString("N") + ".json");
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // JSON text.
            File.WriteAllText(tempJson, jsonStr, new System.Text.UTF8Encoding(false));

            try
            {
                // --factory-startup ignores user settings and --background runs without a window.
                // Everything after the bare -- is passed through to the script, which receives the
                // metadata path after --meta.
                string args = $"--factory-startup --background --python \"{scriptPath}\" -- --meta \"{tempJson}\"";
                ProcessStartInfo psi = new ProcessStartInfo(blenderExe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var proc = Process.Start(psi))
                {
                    // Both output streams are captured so they can be shown in the error message.
                    // Standard error is drained alongside, so a full pipe cannot block Blender.
                    var stdErrRead = proc.StandardError.ReadToEndAsync();
                    string stdOut = proc.StandardOutput.ReadToEnd();
                    string stdErr = stdErrRead.Result;
                    proc.WaitForExit();

                    // Success needs a zero exit code and the scene file on disk; a zero exit
                    // without the file still counts as failure.
                    if (proc.ExitCode != 0 || !File.Exists(outputBlendPath))
                    {
                        errorMessage = $"Blender export failed (code {proc.ExitCode}):\n{stdErr}\n{stdOut}";
                        return null;
                    }
                }

                // Open in Blender GUI
                try
                {
                    // Opening the result in a normal window is best effort: if that launch fails,
                    // the export still succeeds and the path is returned.
                    Process.Start(blenderExe, "\"" + outputBlendPath + "\"")?.Dispose();
                }
                catch { }

                return outputBlendPath;
            }
            catch (Exception ex)
            {
                // Any exception raised while starting or reading the process ends here with null.
                errorMessage = "Exception running Blender export: " + ex.Message;
                return null;
            }
            finally
            {
                // Runs on every path, including the failure returns, so the temporary metadata
                // file does not outlive the call; errors while deleting it are ignored.
                try { if (File.Exists(tempJson)) File.Delete(tempJson); } catch { }
            }
        }
    }
}
