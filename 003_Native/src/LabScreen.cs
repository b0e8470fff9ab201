/*
 * Loads a map scene into a game screen, then trades JSON files in a shared folder with another
 * process, matching incoming files against a cycle id made fresh for each instance. It writes
 * scene.json once the scene is ready and polls view.json every 0.1 s to place party and hero
 * markers. Each applied revision is acknowledged with applied.json, plus first-frame-tick.json
 * once per stream epoch, and arrow keys become move.json once ready.json confirms the epoch. Any
 * exception writes fault.json and stops further projection. MapFrameTiming separately counts frame
 * durations in clock ticks, including frames that carried projection work, and reports every ten
 * seconds.
 */
#nullable disable
namespace Zalvono.LabMap
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using TaleWorlds.Engine;
    using TaleWorlds.Engine.Screens;
    using TaleWorlds.InputSystem;
    using TaleWorlds.Library;
    using TaleWorlds.ScreenSystem;

    internal sealed class LabScreen : ScreenBase
    {
        /// <summary>
        /// Incoming view.json and ready.json are ignored unless their cycle equals this value, so
        /// files left by an earlier screen instance never apply.
        /// </summary>
        private readonly string cycle = Guid.NewGuid().ToString("N");
        private readonly string folder;
        private readonly Stopwatch timer = new Stopwatch();
        private readonly Dictionary<string, GameEntity> parties =
            new Dictionary<string, GameEntity>();
        private Scene scene;
        private SceneLayer layer;
        private GameEntity hero;
        private GameEntity town;
        private JObject view;
        private string streamEpoch;
        /// <summary>
        /// Stays -1 until Apply stores a packet's revision, so within one epoch any revision from 0
        /// upward counts as newer.
        /// </summary>
        private long revision = -1;
        /// <summary>
        /// Accumulates frame time between polls of the folder.
        /// </summary>
        private float interval;
        private bool failed;
        private bool firstProjectedFrame;
        private bool ackPending;
        private bool inputReady;

        internal LabScreen(string folder)
        {
            this.folder = folder;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            this.timer.Start();
            try
            {
                // Physics and navmesh are off because the scene only displays markers.
                this.scene = Scene.CreateNewScene(initialize_physics: false, use_hardcoded_configuration: false, DecalAtlasGroup.All, "ZalvonoV2Lab");
                SceneInitializationData initData = new SceneInitializationData(loadingScreenUsed: true)
                {
                    InitPhysicsWorld = false,
                    LoadNavMesh = false
                };
                this.scene.Read("Main_map", "ROT_Map", ref initData);
                // A missing town entity throws here, and the catch below turns it into fault.json.
                this.town = this.scene.GetFirstEntityWithName("town_B2") ??
                    throw new System.IO.InvalidDataException("town_B2");
                this.layer = new SceneLayer(true, true);
                this.layer.SetScene(this.scene);
                var camera = Camera.CreateCamera();
                camera.SetFovVertical(0.92f, Screen.RealScreenResolutionWidth / Screen.RealScreenResolutionHeight,
                    0.1f, 1800f);
                var center = this.town.GetGlobalFrame().origin;
                // The camera sits 24 units back on Y and 33 up on Z from the town origin, looking
                // at it.
                camera.LookAt(center + new Vec3(0f, -24f, 33f), center, Vec3.Up);
                this.layer.SetCamera(camera);
                this.AddLayer(this.layer);
                this.Publish("scene.json", new
                {
                    cycle,
                    clockTicks = this.timer.ElapsedMilliseconds,
                    sceneCrc = this.scene.GetSceneXMLCRC()
                });
            }
            catch (Exception ex)
            {
                // Sets failed, so OnFrameTick skips everything except Escape from now on.
                this.Fail(ex, "Scene.Read/town_B2");
            }
        }

        protected override void OnFrameTick(float dt)
        {
            base.OnFrameTick(dt);
            // Escape is checked before failed so a broken screen can still be closed.
            if (Input.IsKeyPressed(InputKey.Escape))
            {
                ScreenManager.PopScreen();
                return;
            }
            if (this.failed) return;
            try
            {
                // Apply sets this flag during polling later in a tick, so the acknowledgement is
                // written at the start of the next tick, after one frame has run with the new
                // positions.
                if (this.ackPending)
                {
                    this.ackPending = false;
                    this.Publish("applied.json", new
                    {
                        cycle,
                        streamEpoch,
                        revision,
                        clockTicks = this.timer.ElapsedMilliseconds
                    });
                    // Written once per epoch; a new epoch clears the flag so it is written again.
                    if (!this.firstProjectedFrame)
                    {
                        this.firstProjectedFrame = true;
                        this.Publish("first-frame-tick.json", new
                        {
                            cycle,
                            streamEpoch,
                            clockTicks = this.timer.ElapsedMilliseconds,
                            appliedRevision = revision
                        });
                    }
                }
                this.interval += dt;
                // The remainder is dropped on reset: dt of 0.07 twice gives 0.14, one poll, then
                // 0.
                if (this.interval >= 0.1f)
                {
                    this.interval = 0f;
                    var path = System.IO.Path.Combine(this.folder, "view.json");
                    if (System.IO.File.Exists(path))
                    {
                        var next = Read(path);
                        var nextEpoch = (string)next["streamEpoch"];
                        // Example: with epoch "a" at revision 5 applied, "a"/5 is skipped, "a"/6
                        // applies, and "b"/1 applies as a new epoch. An epoch change
                        // short-circuits before revision is read.
                        if ((string)next["cycle"] == this.cycle && !string.IsNullOrEmpty(nextEpoch) &&
                            (nextEpoch != this.streamEpoch || (long)next["revision"] > this.revision))
                        {
                            if (nextEpoch != this.streamEpoch)
                            {
                                // A new epoch blocks input until ready.json names it.
                                this.inputReady = false;
                                this.firstProjectedFrame = false;
                            }
                            this.streamEpoch = nextEpoch;
                            this.Apply(next);
                        }
                    }
                    var readyPath = System.IO.Path.Combine(this.folder, "ready.json");
                    // inputReady is recomputed on every poll, so a ready.json naming another epoch
                    // or cycle turns input off.
                    if (this.streamEpoch != null && System.IO.File.Exists(readyPath))
                    {
                        var ready = Read(readyPath);
                        this.inputReady = (string)ready["cycle"] == this.cycle &&
                            (string)ready["streamEpoch"] == this.streamEpoch;
                    }
                }
                if (this.view == null || !this.inputReady) return;
                // Right wins over Left and Up over Down when both are pressed in one frame.
                var xAxis = Input.IsKeyPressed(InputKey.Right) ? 1 : (Input.IsKeyPressed(InputKey.Left) ? -1 : 0);
                var yAxis = Input.IsKeyPressed(InputKey.Up) ? 1 : (Input.IsKeyPressed(InputKey.Down) ? -1 : 0);
                if (xAxis != 0 || yAxis != 0)
                {
                    var movePath = System.IO.Path.Combine(this.folder, "move.json");
                    // While move.json still exists, further presses are dropped rather than
                    // overwriting it.
                    if (!System.IO.File.Exists(movePath))
                    {
                        this.Publish("move.json", new
                        {
                            cycle,
                            streamEpoch,
                            dx = xAxis,
                            dy = yAxis
                        });
                    }
                }
                // Uses the last applied packet, so the dialog opens only when that packet marked
                // the town visible.
                if (Input.IsKeyPressed(InputKey.T) && (bool)this.view["townVisible"])
                {
                    InformationManager.ShowInquiry(new InquiryData("Винтерфелл",
                        "Город на карте Вестероса. Код поселения " + (string)this.view["townKey"] + ".",
                        true, false, "Вернуться на карту", "", () => { }, null), false);
                }
            }
            catch (Exception ex) { this.Fail(ex, "projection"); }
        }

        private void Apply(JObject packet)
        {
            // A packet is rejected if ids repeat, if self is missing, or if it has more than two
            // parties. ["p1","p1"] and ["p1","p2","p3"] both throw, and OnFrameTick turns the
            // throw into fault.json.
            var packetParties = (JArray)packet["parties"];
            var ids = packetParties.Select(p => (string)p["id"]).ToArray();
            if (ids.Distinct().Count() != ids.Length || !ids.Contains((string)packet["self"]) ||
                ids.Length > 2)
            {
                throw new System.IO.InvalidDataException("Party graph");
            }
            // ToArray copies the stale keys first so the dictionary is not changed while being
            // enumerated.
            foreach (var id in this.parties.Keys.Except(ids).ToArray())
            {
                this.parties[id].Remove(0);
                this.parties.Remove(id);
            }
            foreach (var party in packetParties)
            {
                var id = (string)party["id"];
                if (!this.parties.TryGetValue(id, out GameEntity entity))
                {
                    // Each unseen id gets its own marker, named after the id, which is reused in
                    // later packets.
                    entity = this.Create("map_icons_production_horseranch_saddle_a");
                    entity.Name = "lab-party-" + id;
                    this.parties.Add(id, entity);
                }
                var noSeaPosition = new Vec2((float)party["x"], (float)party["y"]);
                var position = new Vec3(noSeaPosition,
                    this.scene.GetTerrainHeight(noSeaPosition, true) + 0.2f);
                entity.SetLocalPosition(position);
                if (id == (string)packet["self"])
                {
                    // The hero marker is made once and then follows the self party, offset 0.7 on
                    // X.
                    if (this.hero == null) this.hero = this.Create("map_icons_production_fisherman_1");
                    this.hero.Name = "lab-hero-" + (string)packet["heroId"];
                    this.hero.SetLocalPosition(position + new Vec3(0.7f, 0f, 0f));
                }
            }
            // Revision, view and the ack flag are set only after every marker is placed, so a
            // packet that throws partway is never acknowledged.
            this.town.SetVisibilityExcludeParents((bool)packet["townVisible"]);
            this.revision = (long)packet["revision"];
            this.view = packet;
            this.ackPending = true;
        }

        private static JObject Read(string path)
        {
            // The sharing flags let another process write, replace or delete the file while it is
            // being read.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
            using (var reader = new System.IO.StreamReader(stream))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private GameEntity Create(string prefab)
        {
            // A prefab that fails to instantiate throws with its name, which reaches Fail.
            return GameEntity.Instantiate(this.scene, prefab, false) ??
                throw new System.IO.InvalidDataException(prefab);
        }

        private void Fail(Exception ex, string stage)
        {
            // The flag is set before writing, so projection stops even if the fault file cannot be
            // written.
            this.failed = true;
            this.Publish("fault.json", new
            {
                cycle = this.cycle,
                stage,
                exceptionType = ex.GetType().FullName,
                stackTrace = ex.StackTrace
            });
        }

        private void Publish(string filename, object value)
        {
            var final = System.IO.Path.Combine(this.folder, filename);
            // Content goes to a temporary file first and is then moved or replaced onto the final
            // name, so the final name only ever holds fully written text.
            var temporary = final + ".native.tmp";
            System.IO.File.WriteAllText(temporary, JsonConvert.SerializeObject(value));
            if (System.IO.File.Exists(final)) System.IO.File.Replace(temporary, final, null);
            else System.IO.File.Move(temporary, final);
        }

        protected override void OnFinalize()
        {
            // closed.json is written even after a failure, carrying only the cycle.
            this.Publish("closed.json", new { cycle = this.cycle });
            if (this.layer != null) this.RemoveLayer(this.layer);
            base.OnFinalize();
        }
    }

    /// <summary>
    /// Frame duration is the gap between consecutive Begin timestamps, where frequency ticks equal
    /// one second.
    /// </summary>
    internal sealed class MapFrameTiming
    {
        private readonly long frequency;
        private long frames, maxTicks, over50, over100, over250;
        private long withProjection, slowWithProjection;
        private long maxProjection, currentProjection;
        private long nextReport;
        private long start = -1;

        internal MapFrameTiming(long frequency)
        {
            this.frequency = frequency;
        }

        /// <summary>
        /// With frequency 10,000,000 the thresholds are 500,000, 1,000,000 and 2,500,000 ticks (50,
        /// 100 and 250 ms). Not playing clears start, so the first frame after a pause is not
        /// measured.
        /// </summary>
        internal bool Begin(long now, bool playing)
        {
            if (!playing)
            {
                this.start = -1;
                this.currentProjection = 0;
                return false;
            }
            if (this.start >= 0)
            {
                var duration = now - this.start;
                ++this.frames;
                if (duration > this.maxTicks) this.maxTicks = duration;
                if (duration > this.frequency / 20) ++this.over50;
                if (duration > this.frequency / 10) ++this.over100;
                if (duration > this.frequency / 4) ++this.over250;
                // Projection time gathered by Applied since the previous Begin is credited to the
                // frame that ends now.
                if (this.currentProjection > 0)
                {
                    ++this.withProjection;
                    if (duration > this.frequency / 20) ++this.slowWithProjection;
                    if (this.currentProjection > this.maxProjection) this.maxProjection = this.currentProjection;
                }
            }
            this.start = now;
            this.currentProjection = 0;
            // The first timed call only schedules a report ten seconds ahead.
            if (this.nextReport == 0)
            {
                this.nextReport = now + this.frequency * 10;
                return false;
            }
            if (now < this.nextReport) return false;
            this.nextReport = now + this.frequency * 10;
            // A report is due only if at least one frame has been measured.
            return this.frames > 0;
        }

        internal void Applied(long ticks)
        {
            // At least one tick is added, so even a zero-length projection marks the frame. Calls
            // made while no frame is running are ignored.
            if (this.start >= 0) this.currentProjection += Math.Max(1L, ticks);
        }

        /// <summary>
        /// Counters are never reset, so each report is cumulative. Ticks become milliseconds
        /// rounded to two places: 250,000 ticks at frequency 10,000,000 gives 25.
        /// </summary>
        internal object Report()
        {
            return new
            {
                frames,
                over50ms = over50,
                over100ms = over100,
                over250ms = over250,
                maxDelta = Math.Round(1000d * maxTicks / frequency, 2),
                withProjection,
                slowWithProjection,
                maxProjection = Math.Round(1000d * maxProjection / frequency, 2)
            };
        }
    }
}
