/*
 * Plays active-skill sound effects. Initialize loads up to three WAV files from disk into Unity
 * AudioClips, parsing the RIFF chunks by hand, trimming each clip to its own maximum length and
 * fading its edges. Each Play method first asks KrpSelfBudgetRuntime.TryConsumeAudio for
 * permission under its own key, and returns silently if refused. It then plays a local clip at the
 * player's position, posts Wwise sound ids or event names through CellSound, or both. A missing
 * clip is reported only once per clip, the Wwise sounds are still posted, and playback failures
 * are logged rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public static class RogueActiveSkillSfx
    {
        /// <summary>
        /// Some of these constants share the same id, so several skills reuse one Wwise sound.
        /// </summary>
        private const uint BurstBrakeStartupSoundId = 2077011654u;
        private const uint EmergencyPulseStartupSoundId = 3049889042u;
        private const uint FireCoverageShotSoundId = 2077011654u;
        private const uint DecoyProtocolStartupSoundId = 2693492585u;
        private const uint FocusStanceStartupSoundId = 3049889042u;
        private const uint ChainLightningSoundId = 2986651032u;
        private const string FlamerFireBurstSoundEvent = "FlamerFireBurst";
        private const string CfoamLauncherFallbackSoundEvent = "GlueGunFire";
        private const string ChainLightningPrimarySoundEvent = "GaussPistolChargeUp";
        private const string ChainLightningSecondarySoundEvent = "Play_WarHawk_LaserBeam_3D";
        private const string PurifyingFlameWavFileName = "purifying_flame.wav";
        private const string ChainLightningWavFileName = "chain_lightning.wav";
        private const string PsychicShelterWavFileName = "psychic_shelter.wav";
        /// <summary>
        /// Upper bound in seconds for each decoded clip. LoadWavClip keeps at most sampleRate ×
        /// this many frames, e.g. 48000 Hz × 0.9 = 43200 frames.
        /// </summary>
        private const float FireClipMaxSeconds = 0.9f;
        private const float ChainLightningClipMaxSeconds = 1.35f;
        private const float PsychicShelterClipMaxSeconds = 1.25f;

        /// <summary>
        /// Each clip is null when its file was missing or could not be decoded. The Play methods
        /// then use their Wwise sounds alone.
        /// </summary>
        private static AudioClip? _purifyingFlameClip;
        private static AudioClip? _chainLightningClip;
        private static AudioClip? _psychicShelterClip;
        private static bool _initialized;
        /// <summary>
        /// Each flag makes its missing-clip message appear only once.
        /// </summary>
        private static bool _reportedNoPurifyingFlameClip;
        private static bool _reportedNoChainLightningClip;
        private static bool _reportedNoPsychicShelterClip;

        /// <summary>
        /// _initialized is set before loading, so a second call does nothing even if the first
        /// loaded no clips, and any pluginDirectory passed later is ignored.
        /// </summary>
        public static void Initialize(string pluginDirectory)
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            var purifyingFlamePath = ResolveSfxPath(pluginDirectory, PurifyingFlameWavFileName);
            var chainLightningPath = ResolveSfxPath(pluginDirectory, ChainLightningWavFileName);
            var psychicShelterPath = ResolveSfxPath(pluginDirectory, PsychicShelterWavFileName);
            RogueLogger.Info(
                $"[SFX] Initializing active skill SFX. Flame='{purifyingFlamePath}', Lightning='{chainLightningPath}', PsychicShelter='{psychicShelterPath}'.");
            _purifyingFlameClip = LoadWavClip(purifyingFlamePath, "KRP_PurifyingFlame_SFX", FireClipMaxSeconds);
            _chainLightningClip = LoadWavClip(chainLightningPath, "KRP_ChainLightning_SFX", ChainLightningClipMaxSeconds);
            _psychicShelterClip = LoadWavClip(psychicShelterPath, "KRP_PsychicShelter_SFX", PsychicShelterClipMaxSeconds);
        }

        public static void PlayBurstBrakeStart(PlayerAgent? player)
        {
            // Start sounds pass 0 and true to the budget check, while repeated shots pass a small
            // positive value and false. When the budget refuses, nothing is played or logged.
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("BurstBrakeStart", 0f, true))
            {
                return;
            }

            TryPost(BurstBrakeStartupSoundId, player, "BurstBrake");
        }

        public static void PlayEmergencyPulseStart(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("EmergencyPulseStart", 0f, true))
            {
                return;
            }

            TryPost(EmergencyPulseStartupSoundId, player, "EmergencyPulse");
        }

        public static void PlayFireCoverageShot(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("FireCoverageShot", 0.045f, false))
            {
                return;
            }

            // Fire coverage goes through the same flame path as purifying flame, at a lower
            // volume.
            PlayFlameSound(player, "FireCoverage", 0.62f);
        }

        public static void PlayPurifyingFlame(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("PurifyingFlame", 0.12f, false))
            {
                return;
            }

            PlayFlameSound(player, "PurifyingFlame", 0.72f);
        }

        public static void PlayDecoyProtocolStart(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("DecoyProtocolStart", 0f, true))
            {
                return;
            }

            TryPost(DecoyProtocolStartupSoundId, player, "DecoyProtocol");
        }

        public static void PlayFocusStanceStart(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("FocusStanceStart", 0f, true))
            {
                return;
            }

            TryPost(FocusStanceStartupSoundId, player, "FocusStance");
        }

        public static void PlayCfoamLauncherShot(PlayerAgent? player)
        {
            // Prefers the burst sound of the glue gun the player is holding. The generic event is
            // posted only when that sound cannot be found or posted.
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("EscapePlanCfoam", 0.08f, false))
            {
                return;
            }

            if (TryPostWieldedCfoamLauncherBurst(player, "EscapePlan"))
            {
                return;
            }

            TryPost(CfoamLauncherFallbackSoundEvent, player, "EscapePlan");
        }

        public static void PlayChainLightning(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("ChainLightning", 0.1f, false))
            {
                return;
            }

            // Chain lightning layers the local clip with two Wwise events and one Wwise id. All
            // three are posted whether or not the local clip played.
            if (_chainLightningClip == null && !_reportedNoChainLightningClip)
            {
                _reportedNoChainLightningClip = true;
                RogueLogger.Info("[ChainLightning] Local chain_lightning.wav clip is not loaded; using Wwise fallback only.");
            }

            TryPlayLocal(_chainLightningClip, player, "ChainLightning", 0.74f);
            TryPost(ChainLightningPrimarySoundEvent, player, "ChainLightning");
            TryPost(ChainLightningSecondarySoundEvent, player, "ChainLightning");
            TryPost(ChainLightningSoundId, player, "ChainLightning");
        }

        public static void PlayPsychicShelterStart(PlayerAgent? player)
        {
            if (!KrpSelfBudgetRuntime.TryConsumeAudio("PsychicShelterStart", 0f, true))
            {
                return;
            }

            if (_psychicShelterClip == null && !_reportedNoPsychicShelterClip)
            {
                _reportedNoPsychicShelterClip = true;
                RogueLogger.Info("[PsychicShelter] Local psychic_shelter.wav clip is not loaded; using Wwise fallback only.");
            }

            // Unlike chain lightning, the Wwise event here is only a fallback, posted when the
            // local clip did not play. It reuses the chain lightning primary event name.
            if (TryPlayLocal(_psychicShelterClip, player, "PsychicShelter", 0.78f))
            {
                return;
            }

            TryPost(ChainLightningPrimarySoundEvent, player, "PsychicShelter");
        }

        /// <summary>
        /// Shared by fire coverage and purifying flame. Both get the local flame clip at the
        /// caller's volume, plus the flamer burst event and the fire coverage id.
        /// </summary>
        private static void PlayFlameSound(PlayerAgent? player, string label, float volume)
        {
            if (_purifyingFlameClip == null && !_reportedNoPurifyingFlameClip)
            {
                _reportedNoPurifyingFlameClip = true;
                RogueLogger.Info("[PurifyingFlame] Local purifying_flame.wav clip is not loaded; using Wwise fallback only.");
            }

            TryPlayLocal(_purifyingFlameClip, player, label, volume);
            TryPost(FlamerFireBurstSoundEvent, player, label);
            TryPost(FireCoverageShotSoundId, player, label);
        }

        /// <summary>
        /// Casts the wielded item to GlueGun and posts the first id in its burst sound array. No
        /// player, no glue gun, an empty array or any exception returns false, so the caller can
        /// fall back.
        /// </summary>
        private static bool TryPostWieldedCfoamLauncherBurst(PlayerAgent? player, string label)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                var glueGun = player.FPItemHolder?.WieldedItem?.TryCast<GlueGun>();
                var bursts = glueGun?.m_burstSounds;
                if (bursts == null || bursts.Length <= 0)
                {
                    return false;
                }

                var soundId = bursts[0];
                CellSound.Post(soundId, player.Position);
                RogueLogger.InfoRateLimited(
                    $"{label}:CfoamBurstSound:{soundId}",
                    $"[{label}] Posted wielded C-Foam launcher burst sound {soundId}.",
                    2f);
                return true;
            }
            catch (System.Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    $"{label}:CfoamBurstSound",
                    $"[{label}] Failed to play wielded C-Foam launcher burst sound: {ex.Message}",
                    5f);
                return false;
            }
        }

        /// <summary>
        /// Uses PlayClipAtPoint at the player's position, with the volume clamped to 0..1, so 1.3
        /// plays at 1. A null clip or null player returns false without logging.
        /// </summary>
        private static bool TryPlayLocal(AudioClip? clip, PlayerAgent? player, string label, float volume)
        {
            if (clip == null || player == null)
            {
                return false;
            }

            try
            {
                AudioSource.PlayClipAtPoint(clip, player.Position, Mathf.Clamp01(volume));
                RogueLogger.InfoRateLimited(
                    $"{label}:LocalSfxPlayed",
                    $"[{label}] Played local WAV SFX '{clip.name}' at volume {Mathf.Clamp01(volume):0.##}.",
                    2f);
                return true;
            }
            catch (System.Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    $"{label}:LocalSfx",
                    $"[{label}] Failed to play local SFX: {ex.Message}",
                    5f);
                return false;
            }
        }

        /// <summary>
        /// Search order: the plugin's own folder first, then a nested QualeTra folder under the
        /// BepInEx plugins path. If neither exists, the top-level plugins path is returned and
        /// LoadWavClip reports it as missing.
        /// </summary>
        internal static string ResolveSfxPath(string pluginDirectory, string fileName)
        {
            var pluginRelative = Path.Combine(pluginDirectory, "Custom", "QualeTra", "SFX", fileName);
            if (File.Exists(pluginRelative))
            {
                return pluginRelative;
            }

            var bepInExNested = Path.Combine(Paths.PluginPath, "QualeTra", "Custom", "QualeTra", "SFX", fileName);
            if (File.Exists(bepInExNested))
            {
                return bepInExNested;
            }

            return Path.Combine(Paths.PluginPath, "Custom", "QualeTra", "SFX", fileName);
        }

        /// <summary>
        /// Decodes a RIFF/WAVE file holding integer PCM (format 1) or IEEE float (format 3) samples
        /// into interleaved floats in -1..1. A missing, malformed or unsupported file logs a
        /// rate-limited message and returns null instead of throwing. A maxSeconds of 0 or less
        /// keeps the whole data chunk; fadeEdges ramps both ends.
        /// </summary>
        internal static AudioClip? LoadWavClip(
            string path,
            string clipName,
            float maxSeconds,
            bool fadeEdges = true)
        {
            if (!File.Exists(path))
            {
                RogueLogger.InfoRateLimited(
                    $"{clipName}:Missing",
                    $"[SFX] Local audio file missing: {path}",
                    5f);
                return null;
            }

            try
            {
                using var stream = File.OpenRead(path);
                using var reader = new BinaryReader(stream);
                if (ReadFourCc(reader) != "RIFF")
                {
                    RogueLogger.InfoRateLimited(
                        $"{clipName}:NotRiff",
                        $"[SFX] WAV file is not RIFF: {path}",
                        5f);
                    return null;
                }

                // Skips the RIFF size field; chunk bounds are checked against the stream length
                // instead.
                _ = reader.ReadUInt32();
                if (ReadFourCc(reader) != "WAVE")
                {
                    RogueLogger.InfoRateLimited(
                        $"{clipName}:NotWave",
                        $"[SFX] WAV file is not WAVE: {path}",
                        5f);
                    return null;
                }

                ushort audioFormat = 0;
                ushort channels = 0;
                var sampleRate = 0;
                ushort bitsPerSample = 0;
                ushort blockAlign = 0;
                var dataStart = -1L;
                var dataSize = 0;

                // Walks the chunks until fewer than 8 bytes remain for a header. Each pass jumps
                // to the end of the current chunk, so unknown chunks and fmt extension bytes are
                // skipped.
                while (stream.Position + 8 <= stream.Length)
                {
                    var chunkId = ReadFourCc(reader);
                    var chunkSize = reader.ReadUInt32();
                    // next is computed before the body is read, so the walk reaches the next
                    // header however much of the body was consumed; fmt reads only 16 bytes.
                    var next = stream.Position + chunkSize;

                    if (chunkId == "fmt ")
                    {
                        audioFormat = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        sampleRate = unchecked((int)reader.ReadUInt32());
                        // The byte rate is read past and not used.
                        _ = reader.ReadUInt32();
                        blockAlign = reader.ReadUInt16();
                        bitsPerSample = reader.ReadUInt16();
                    }
                    else if (chunkId == "data")
                    {
                        dataStart = stream.Position;
                        // Clamped to the bytes left in the file, so a truncated data chunk still
                        // decodes what is present.
                        dataSize = (int)Math.Min((long)chunkSize, stream.Length - stream.Position);
                    }

                    // RIFF chunks are padded to an even length. A 17-byte chunk is followed by one
                    // pad byte, so the next header starts 18 bytes after the body begins.
                    stream.Position = next + (chunkSize % 2u);
                }

                // Both chunks must have been seen: dataStart stays -1 without a data chunk, and
                // the fmt fields stay 0 without an fmt chunk.
                if ((audioFormat != 1 && audioFormat != 3)
                    || channels == 0
                    || sampleRate <= 0
                    || bitsPerSample == 0
                    || blockAlign == 0
                    || dataStart < 0
                    || dataSize <= 0)
                {
                    RogueLogger.InfoRateLimited(
                        $"{clipName}:Unsupported",
                        $"[SFX] Unsupported WAV format for {Path.GetFileName(path)}.",
                        5f);
                    return null;
                }

                // A frame is one sample per channel, blockAlign bytes long. For example, 16-bit
                // stereo has a blockAlign of 4, so 172800 data bytes give 43200 frames.
                var availableFrames = dataSize / blockAlign;
                // At least one frame is requested even for a tiny positive maxSeconds.
                var clipFrames = maxSeconds > 0f
                    ? Math.Max(1, (int)(sampleRate * maxSeconds))
                    : availableFrames;
                var frames = Math.Min(availableFrames, clipFrames);
                var samples = new float[frames * channels];
                // Rewinds to the data chunk, since the chunk walk has moved past it.
                stream.Position = dataStart;

                for (var frame = 0; frame < frames; frame++)
                {
                    for (var channel = 0; channel < channels; channel++)
                    {
                        samples[(frame * channels) + channel] = ReadSample(reader, audioFormat, bitsPerSample);
                    }

                    // Skips container padding when blockAlign is larger than the bytes read per
                    // frame. For example, 24-bit stereo stored in 4-byte slots has a blockAlign of
                    // 8, reads 6 bytes per frame and skips 2.
                    var extraBytes = blockAlign - (channels * Math.Max(1, bitsPerSample / 8));
                    if (extraBytes > 0)
                    {
                        stream.Position += extraBytes;
                    }
                }

                if (fadeEdges)
                {
                    ApplyShortFade(samples, frames, channels, sampleRate);
                }

                // frames is the per-channel sample count that AudioClip.Create expects. The final
                // false creates a non-streamed clip that is filled from the array.
                var clip = AudioClip.Create(clipName, frames, channels, sampleRate, false);
                // A clip that rejects the data is destroyed, so no empty clip is left behind.
                if (!clip.SetData(samples, 0))
                {
                    UnityEngine.Object.Destroy(clip);
                    RogueLogger.InfoRateLimited(
                        $"{clipName}:SetData",
                        $"[SFX] AudioClip.SetData failed for {Path.GetFileName(path)}.",
                        5f);
                    return null;
                }

                RogueLogger.Info(
                    $"[SFX] Loaded {Path.GetFileName(path)} as {clipName}: {frames / (float)sampleRate:0.##}s, {channels}ch @ {sampleRate}Hz.");
                return clip;
            }
            catch (Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    $"{clipName}:Load",
                    $"[SFX] Failed to load {Path.GetFileName(path)}: {ex.Message}",
                    5f);
                return null;
            }
        }

        private static string ReadFourCc(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        /// <summary>
        /// Integer PCM is scaled by its signed range: in 16-bit, 32767 becomes about 0.99997 and
        /// -32768 becomes -1. 8-bit samples are unsigned and centred on 128, so 0 maps to -1. Float
        /// samples are clamped to -1..1, and widths other than 8, 16, 24 or 32 return 0 without
        /// reading.
        /// </summary>
        private static float ReadSample(BinaryReader reader, ushort audioFormat, ushort bitsPerSample)
        {
            if (audioFormat == 3 && bitsPerSample == 32)
            {
                return Mathf.Clamp(reader.ReadSingle(), -1f, 1f);
            }

            return bitsPerSample switch
            {
                8 => (reader.ReadByte() - 128) / 128f,
                16 => reader.ReadInt16() / 32768f,
                24 => ReadInt24(reader) / 8388608f,
                32 => reader.ReadInt32() / 2147483648f,
                _ => 0f
            };
        }

        /// <summary>
        /// Little-endian 24-bit read with sign extension. When bit 23 is set the top byte is filled
        /// with ones, so bytes FF FF FF give -1 rather than 16777215.
        /// </summary>
        private static int ReadInt24(BinaryReader reader)
        {
            var b0 = reader.ReadByte();
            var b1 = reader.ReadByte();
            var b2 = reader.ReadByte();
            var value = b0 | (b1 << 8) | (b2 << 16);
            if ((value & 0x800000) != 0)
            {
                value |= unchecked((int)0xFF000000);
            }

            return value;
        }

        /// <summary>
        /// Linear ramp over at most sampleRate / 40 frames (1200 frames, 25 ms, at 48000 Hz) and at
        /// most a third of the clip, so the fade-in and fade-out never overlap. Frame i counted
        /// from each end is scaled by i / fadeFrames, so the very first and last frames become
        /// silent. Clips shorter than 3 frames get no fade.
        /// </summary>
        private static void ApplyShortFade(float[] samples, int frames, int channels, int sampleRate)
        {
            if (samples.Length == 0 || frames <= 0 || channels <= 0 || sampleRate <= 0)
            {
                return;
            }

            var fadeFrames = Math.Min(frames / 3, Math.Max(1, sampleRate / 40));
            for (var i = 0; i < fadeFrames; i++)
            {
                var startGain = (float)i / fadeFrames;
                var endGain = (float)i / fadeFrames;
                var startFrame = i;
                var endFrame = frames - 1 - i;
                for (var channel = 0; channel < channels; channel++)
                {
                    samples[(startFrame * channels) + channel] *= startGain;
                    samples[(endFrame * channels) + channel] *= endGain;
                }
            }
        }

        /// <summary>
        /// Posts a numeric Wwise id at the player's position. A failure here is logged as an error
        /// without rate limiting, unlike the event-name overload.
        /// </summary>
        private static bool TryPost(uint soundId, PlayerAgent? player, string label)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                CellSound.Post(soundId, player.Position);
                RogueLogger.InfoRateLimited(
                    $"{label}:SoundId:{soundId}",
                    $"[{label}] Posted Wwise sound id {soundId}.",
                    2f);
                return true;
            }
            catch (System.Exception ex)
            {
                RogueLogger.Error($"[{label}] Failed to play startup sound {soundId}.", ex);
                return false;
            }
        }

        /// <summary>
        /// Event-name overload. A blank name or a null player returns false without posting.
        /// </summary>
        private static bool TryPost(string soundEvent, PlayerAgent? player, string label)
        {
            if (player == null || string.IsNullOrWhiteSpace(soundEvent))
            {
                return false;
            }

            try
            {
                CellSound.Post(soundEvent, player.Position);
                RogueLogger.InfoRateLimited(
                    $"{label}:SoundEvent:{soundEvent}",
                    $"[{label}] Posted Wwise sound event '{soundEvent}'.",
                    2f);
                return true;
            }
            catch (System.Exception ex)
            {
                RogueLogger.InfoRateLimited(
                    $"{label}:SoundEvent:{soundEvent}",
                    $"[{label}] Failed to play sound event '{soundEvent}': {ex.Message}",
                    5f);
                return false;
            }
        }
    }
}
