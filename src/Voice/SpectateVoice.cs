/*
 * Restricts who hears the local voice to the player being spectated, when that option is on.
 * Targets maps the watched player's PUN actor to the matching actor in the voice client's room.
 * Sync, which is throttled, decides whether the receivers need choosing again. Invalidate asks
 * PlayerVoiceChat to choose them again through a method found once by reflection. Reset clears the
 * cached state but keeps the reflected members.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using SharePermissions.Core;
using UnityEngine;
namespace SharePermissions.Voice { internal static class SpectateVoice { private const string PunActorProperty="punActorNumber"; private const float SyncSeconds=0.5f;
        /// <summary>
        /// cached is a one-element array that is reused while the target stays the same.
        /// </summary>
        private static readonly int[] Nobody=new int[0]; private static int[] cached=Nobody; private static bool appliedLast; private static float syncedAt=float.NegativeInfinity; private static bool reflected,warned; private static MethodInfo invalidate; private static PropertyInfo existingInstance;
        /// <summary>
        /// Only applies while spectating a valid target, while the local player is alive, and while
        /// the config switch is on.
        /// </summary>
        internal static bool Applies{get{return ModSpectate.Active && ModSpectate.TargetActor>0 && !ModSpectate.SelfDead && ModConfig.SpectateVoiceTargetOnly.Value;}}
        internal static void Toggle(){ModConfig.SpectateVoiceTargetOnly.Value=!ModConfig.SpectateVoiceTargetOnly.Value;Plugin.Logger.LogInfo("Spectate: voice heard by "+(ModConfig.SpectateVoiceTargetOnly.Value?"the watched player only":"everybody"));Sync(true);}
        internal static int[] Targets(){int actor=VoiceActorOf(ModSpectate.TargetActor);if(actor<=0)return Nobody;if(cached.Length!=1||cached[0]!=actor)cached=new int[]{actor};return cached;}
        /// <summary>
        /// Returns early unless the call is forced, or the applies state flipped, or it still
        /// applies and 0.5 seconds have passed since the last sync.
        /// </summary>
        internal static void Sync(bool force=false) { float now=UnityEngine.Time.unscaledTime; bool applies=Applies; if(!force && applies==appliedLast && (!applies || now-syncedAt<SyncSeconds))return;
            // before is read from cached before Targets replaces it, so a new voice target also
            // counts as a change.
            syncedAt=now; bool changed=force || applies!=appliedLast; if(applies){ int before=cached.Length==1?cached[0]:0; int[] targets=Targets(); int after=targets.Length==1?targets[0]:0; if(after!=before)changed=true; } appliedLast=applies; if(changed)Invalidate(); }
        /// <summary>
        /// If reflection did not find the method, invalidate is null and nothing happens.
        /// </summary>
        internal static void Invalidate() { Reflect(); try { invalidate?.Invoke(null,null); } catch(System.Exception ex){ Plugin.Logger.LogWarning("Spectate voice: asking the game to pick receivers again failed: "+ex.Message); } }
        /// <summary>
        /// Uses the reflected ExistingInstance first and falls back to searching the scene. Without
        /// a voice room, the result is 0.
        /// </summary>
        internal static int VoiceActorOf(int punActor) { if(punActor<=0)return 0; Reflect(); try { PunVoiceClient voice=existingInstance?.GetValue(null) as PunVoiceClient; if(voice==null)voice=Object.FindAnyObjectByType<PunVoiceClient>(); Room room=voice!=null?voice.Client?.CurrentRoom:null; if(room==null)return 0;
            // Matches on the punActorNumber custom property, skipping players who are inactive or
            // local.
            foreach(KeyValuePair<int,Player> p in room.Players){ Player player=p.Value; if(player==null||player.IsInactive||player.IsLocal||player.CustomProperties==null)continue; if(player.CustomProperties.TryGetValue(PunActorProperty,out object value)&&value is int mapped&&mapped==punActor)return player.ActorNumber; }
        } catch(System.Exception ex){ if(!warned)Plugin.Logger.LogWarning("Spectate voice: finding the watched player's voice failed: "+ex.Message); warned=true; } return 0; }
        /// <summary>
        /// Runs once, even when the lookup fails. A missing member leaves its field null, and a
        /// warning is logged.
        /// </summary>
        private static void Reflect() { if(reflected)return; reflected=true; invalidate=typeof(PlayerVoiceChat).GetMethod("VoiceTargetPlayersInvalidate",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static,null,System.Type.EmptyTypes,null); existingInstance=typeof(PunVoiceClient).GetProperty("ExistingInstance",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static); if(invalidate==null||existingInstance==null)Plugin.Logger.LogWarning("Spectate voice: this game version lacks "+(invalidate==null?"PlayerVoiceChat.VoiceTargetPlayersInvalidate ":"")+(existingInstance==null?"PunVoiceClient.ExistingInstance":"")+"; the switch acts at the game's next check"); }
        internal static void Reset() { cached=Nobody; appliedLast=false; syncedAt=float.NegativeInfinity; } } }
