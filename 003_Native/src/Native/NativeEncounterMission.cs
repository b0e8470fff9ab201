/*
 * Follows world views to learn whether the player's hero and party have an active encounter or
 * wedding field, then joins that field as a native multiplayer custom game and returns to the map
 * when the field is closed. Observe records the encounter id, phase and wedding phase from each
 * view. Tick, called repeatedly with a readiness flag, reads a join grant from the local channel
 * on a background task, at most one at a time with a one-second pause between attempts. It then
 * validates the grant against the observed state, picks a game type and map, and joins. While
 * InField is set, Tick instead watches the active game state to leave the field and clear it.
 * StopRead cancels a pending read whenever the encounter changes, the phase stops being active or
 * the world closes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Diamond;
using TaleWorlds.MountAndBlade.Multiplayer;
using Zalvono.Field;

namespace Zalvono.LabMap {
	/// <summary>
	/// Joins the native multiplayer field granted for the party's current
	/// encounter and returns to the map once that field closes.
	/// </summary>
	internal sealed class NativeEncounterMission : IDisposable {
		/// <summary>
		/// May be null, in which case Tick never reads a grant; Dispose allows for this with a
		/// null-conditional call.
		/// </summary>
		private readonly FieldLocal channel = FieldLocal.FromEnvironment();
		private Task<JObject> reading;
		private CancellationTokenSource attempt;
		/// <summary>
		/// Stopwatch timestamp before which no new read may start.
		/// </summary>
		private long nextAttempt;
		private Guid? encounter;
		/// <summary>
		/// dispatched is the encounter a join was last attempted for, whether or not it succeeded;
		/// joined is the encounter actually entered.
		/// </summary>
		private Guid? dispatched, joined;
		private Guid actor, party;
		private string phase;
		private string weddingPhase;
		/// <summary>
		/// Game state on which a leave action was already issued, so that action is not repeated
		/// every tick.
		/// </summary>
		private GameState closingState;
		/// <summary>
		/// leftMap becomes true once any non-map state is seen after joining, so a later MapState
		/// ends the field; worldClosed blocks all further joins.
		/// </summary>
		private bool leftMap, worldClosed;
		internal bool InField { get; private set; }
		internal bool Reserved { get { return encounter.HasValue; } }
		/// <summary>
		/// Exposes the encounter id only while the world reports the result phase.
		/// </summary>
		internal Guid? Result { get { return phase == "result" ? encounter : null; } }

		internal void CloseWorld() {
			worldClosed = true;
			StopRead();
		}

		/// <summary>
		/// An own encounter takes precedence over a wedding. A wedding counts only in its hall or
		/// streets phase and is treated as the active phase, and any other view clears the phase.
		/// The parsed hero and party ids are kept for checking grants.
		/// </summary>
		internal void Observe(JObject view) {
			string oldPhase = phase;
			Guid? next = null;
			string oldWeddingPhase = weddingPhase;
			weddingPhase = null;
			if ((string)view["bindingMode"] == "account" &&
					view["ownEncounter"] is JObject own) {
				actor = Guid.Parse((string)view["heroId"]);
				party = Guid.Parse((string)view["self"]);
				bool attacker = Guid.Parse((string)own["attackerActorId"]) == actor &&
					Guid.Parse((string)own["attackerPartyId"]) == party;
				bool defender = Guid.Parse((string)own["defenderActorId"]) == actor &&
					Guid.Parse((string)own["defenderPartyId"]) == party;
				// Both true or both false means this hero and party do not hold exactly one side
				// of the encounter.
				if (attacker == defender) {
					throw new InvalidDataException("Native field ownership differs from world");
				}
				next = Guid.Parse((string)own["encounterId"]);
				phase = (string)own["phase"];
			} else if ((string)view["bindingMode"] == "account" &&
					view["wedding"] is JObject wedding &&
					((string)wedding["phase"] == "hall" ||
						(string)wedding["phase"] == "streets")) {
				actor = Guid.Parse((string)view["heroId"]);
				party = Guid.Parse((string)view["self"]);
				next = Guid.Parse((string)wedding["fieldId"]);
				weddingPhase = (string)wedding["phase"];
				phase = "active";
				if (oldWeddingPhase != weddingPhase) {
					InformationManager.DisplayMessage(new InformationMessage(
						weddingPhase == "hall" ? "Найдите Робба и доведите его до выхода из зала." : "Выведите Робба за ворота Близнецов и оторвитесь от преследователей."));
				}
			} else {
				phase = null;
			}

			// A different encounter abandons any read in progress and allows a new join.
			if (next != encounter) {
				StopRead();
				encounter = next;
				dispatched = null;
			}
			// The cancellation message appears only when an ordinary active encounter disappears,
			// not when a wedding field ends.
			if (oldPhase == "active" && phase == null && oldWeddingPhase == null) {
				InformationManager.DisplayMessage(new InformationMessage("Сражение отменено. Отряд снова доступен на карте."));
			}

			if (phase != "active") {
				StopRead();
			}
			if (phase != oldPhase && phase == "result") {
				InformationManager.DisplayMessage(new InformationMessage("Сражение завершено. На карте нажмите Enter, чтобы вернуть отряд."));
			}
		}

		internal void Tick(bool ready) {
			GameState state = Game.Current?.GameStateManager?.ActiveState;
			// While in the field, only the leave-and-return logic runs.
			if (InField) {
				ObserveFieldState(state, mission => mission.BeginDelayedDisconnectFromMission(),
					lobby => lobby.GameStateManager.PopState());
				return;
			}
			if (worldClosed || !ready || channel == null || phase != "active" ||
					!encounter.HasValue || dispatched == encounter || !(state is MapState) ||
					GameNetwork.IsSessionActive) {
				return;
			}
			// Read the grant off the game thread.
			if (reading == null) {
				// Enforces the pause that the finally block sets after each completed read.
				if (Stopwatch.GetTimestamp() < nextAttempt) {
					return;
				}
				// The four-second timeout cancels the token on its own, so a Receive call that
				// stalls ends as a cancellation.
				attempt = new CancellationTokenSource(TimeSpan.FromSeconds(4));
				CancellationToken cancel = attempt.Token;
				reading = Task.Run(() => ReadGrant(cancel));
				return;
			}
			if (!reading.IsCompleted) {
				return;
			}
			JObject grant;
			try {
				// GetResult rethrows the task's own exception without wrapping it, so the filter
				// below sees the IOException or timeout directly; any other exception propagates
				// out of Tick.
				grant = reading.GetAwaiter().GetResult();
			} catch (Exception ex) when (ex is IOException || ex is TimeoutException ||
					ex is ObjectDisposedException || ex is OperationCanceledException ||
					ex is InvalidDataException) {
				grant = null;
			} finally {
				// Back off before the next attempt.
				reading = null;
				// Runs even for exceptions outside the filter, so the next attempt always starts
				// one second after this one.
				attempt.Dispose();
				attempt = null;
				nextAttempt = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
			}
			// A grant for another encounter, hero or party is dropped, and reading retries after
			// the pause.
			if (grant == null || Guid.Parse((string)grant["encounterId"]) != encounter ||
					Guid.Parse((string)grant["actorId"]) != actor ||
					Guid.Parse((string)grant["partyId"]) != party) {
				return;
			}
			// Ports must lie between 1 and 65535 and peerIndex between 0 and 1023.
			if (!IPAddress.TryParse((string)grant["address"], out IPAddress address) ||
					(int)grant["port"] < 1 || (int)grant["port"] > IPEndPoint.MaxPort ||
					(int)grant["peerIndex"] < 0 || (int)grant["peerIndex"] > 1023) {
				return;
			}
			string siegeTownId = (string)grant["siegeTownId"];
			bool banditMission = ((bool?)grant["banditMission"]).GetValueOrDefault();
			string grantedWeddingPhase = (string)grant["weddingPhase"];
			// The grant's wedding phase must equal the observed one, and a wedding grant must name
			// hall or streets with no siege town and no bandit flag.
			if (grantedWeddingPhase != weddingPhase ||
					grantedWeddingPhase != null &&
						(grantedWeddingPhase != "hall" && grantedWeddingPhase != "streets" ||
							siegeTownId != null || banditMission)) {
				return;
			}
			// A siege grant is accepted only for that single town id and never together with the
			// bandit flag.
			if (siegeTownId != null && (siegeTownId != "town_B2" || banditMission)) {
				return;
			}
			// Marked before joining, so a failed join is not retried for the same encounter.
			dispatched = encounter;
			// Wedding and bandit fields use TeamDeathmatch, a siege town uses Siege and anything
			// else uses Battle; the map follows the same order of cases.
			GameServerProperties server = new GameServerProperties {
				Address = address.ToString(),
				Port = (int)grant["port"],
				GameType = banditMission || grantedWeddingPhase != null ? "TeamDeathmatch" :
					siegeTownId == null ? "Battle" : "Siege",
				Map = grantedWeddingPhase == "hall" ? "ROT_red_wedding" :
					grantedWeddingPhase == "streets" ? "ROT_twins" :
					banditMission ? "mp_tdm_map_001" :
					siegeTownId == null ? "mp_battle_map_001" : "mp_siege_map_007_winter"
			};
			try {
				// Field objects are opened from the grant's content hash before joining and closed
				// again if the join throws.
				NativeFieldObjects.Open((string)grant["fieldContentSha256"]);
				Join(new JoinGameData(server, (int)grant["peerIndex"], (int)grant["sessionKey"]),
					server.GameType);
				joined = encounter;
				leftMap = false;
				closingState = null;
				InField = true;
			} catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is InvalidOperationException ||
					ex is TypeLoadException || ex is MissingMethodException ||
					ex is NotSupportedException) {
				NativeFieldObjects.Close();
				InformationManager.DisplayMessage(new InformationMessage("Не удалось открыть сражение. Отряд остаётся в мире."));
			}
		}

		/// <summary>
		/// bound means the world still wants this field. Back on the map, the field ends once a
		/// non-map state has been seen or the binding has gone, so the MapState still active right
		/// after joining does not end it. Away from the map, an unbound field gets one disconnect
		/// or lobby pop per state.
		/// </summary>
		private void ObserveFieldState(GameState state, Action<MissionState> disconnect,
				Action<LobbyGameStateCustomGameClient> pop) {
			bool bound = !worldClosed && joined == encounter &&
				phase == "active";
			if (state is MapState) {
				if (leftMap || !bound) {
					InField = false;
					closingState = null;
					joined = null;
					NativeFieldObjects.Close();
				}
				return;
			}
			if (state == null) {
				return;
			}
			leftMap = true;
			if (bound || state == closingState) {
				return;
			}
			// One leave attempt per closing state.
			if (state is MissionState mission) {
				closingState = state;
				disconnect(mission);
			} else if (state is LobbyGameStateCustomGameClient lobby) {
				closingState = state;
				pop(lobby);
			}
		}

		/// <summary>
		/// NoInlining keeps Join a separate method, so its multiplayer type references are resolved
		/// only when Join itself is compiled. A TypeLoadException or MissingMethodException then
		/// arises inside the try in Tick.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Join(JoinGameData admission, string gameType) {
			// Only this path constructs native multiplayer client types.
			Module module = Module.CurrentModule;
			if (!MultiplayerMain.IsInitialized) {
				MultiplayerMain.Initialize(new GameNetworkHandler());
			}
			// Reuses a game mode already registered under this name, or creates and registers one.
			MultiplayerGameMode mode = module.GetMultiplayerGameMode(gameType);
			if (mode == null) {
				mode = new MissionBasedMultiplayerGameMode(gameType);
				module.AddMultiplayerGameMode(mode);
			}
			mode.JoinCustomGame(admission);
		}

		/// <summary>
		/// Runs on a pool thread; the received bytes are zeroed after parsing, even when parsing
		/// throws.
		/// </summary>
		private JObject ReadGrant(CancellationToken cancel) {
			byte[] bytes = channel.Receive(cancel);
			try {
				return JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
			} finally {
				Array.Clear(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Detaches the task and its token source before cancelling, so Tick can start afresh. The
		/// continuation observes any task exception and disposes the source only after the read has
		/// finished with its token.
		/// </summary>
		private void StopRead() {
			if (attempt == null) {
				return;
			}
			CancellationTokenSource old = attempt;
			Task<JObject> task = reading;
			attempt = null;
			reading = null;
			old.Cancel();
			task.ContinueWith(t => {
				_ = t.Exception;
				old.Dispose();
			}, TaskScheduler.Default);
		}

		/// <summary>
		/// Cancels a pending read, closes field objects and releases the channel.
		/// </summary>
		public void Dispose() {
			StopRead();
			NativeFieldObjects.Close();
			channel?.Dispose();
		}
	}
}
