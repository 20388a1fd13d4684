/*
 * Holds the live, bindable state of one voice net: its settings, push-to-talk key, member list,
 * leader, and which members are talking. The constructor copies a VoipNetData with its values
 * clamped, and ToData writes the current state back out, including the member and leader ids. Most
 * setters go through Set, so nothing fires when a value is unchanged. A real change raises
 * PropertyChanged for the property and its derived display properties, and some settings also fire
 * their own event. Member changes go through AddMember, RemoveMember or SetMembers, which also
 * prune the talking set and refresh the count properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Services;
using dorvonix.Services.Voice;

namespace dorvonix
{
    public sealed class VoipNetVm : VoipObservable
    {
        public ObservableCollection<VoipPlayerVm> Members { get; } = new();
        private string _name;
        private string _pttKey;
        private string _keyConflictText = "";
        private bool _hasKeyConflict;
        private bool _isDropTarget, _showOnOverlay, _showPersonalVitals, _showShipVitals, _locked, _prioritySpeaker, _allowMemberVideo, _isSelfTransmitting, _voiceActivated;
        private double _voiceActivationThreshold = 0.32;
        private double _volume;
        private bool _isMuted;
        private string _pan = "BOTH";
        /// <summary>
        /// Ids of members currently talking, compared case-insensitively. The set is not observable
        /// itself, so each real change bumps _talkingVersion. A PropertyChanged for TalkingVersion
        /// then signals that IsMemberTalking answers may differ.
        /// </summary>
        private readonly HashSet<string> _talkingMembers = new(StringComparer.OrdinalIgnoreCase);
        private int _talkingVersion;
        /// <summary>
        /// Parse cache for TryGetCachedPttBinding, keyed by the exact PttKey string last parsed. It
        /// starts null, matching a null PttKey, so that case reports false without parsing.
        /// </summary>
        private string? _cachedPttSource;
        private bool _cachedPttValid;
        private uint _cachedPttVk;
        private ModifierKeys _cachedPttModifiers;
        public VoipNetVm(VoipNetData data)
        {
            // Fields are written directly, so no change events fire while loading. The threshold
            // is clamped as in its setter, so 0 becomes 0.02.
            Id = data.Id; _name = data.Name; Accent = data.Accent; _pttKey = data.PttKey; _voiceActivated = data.VoiceActivated; _voiceActivationThreshold = Math.Clamp(data.VoiceActivationThreshold, 0.02, 0.98); _showOnOverlay = data.ShowOnOverlay; _showPersonalVitals = data.ShowPersonalVitals; _showShipVitals = data.ShowShipVitals;
            // Non-finite volumes fall back to 1.0 before the 0–2 clamp, so NaN gives 1.0 and 5.0
            // gives 2.0. The Volume setter applies the same rule.
            double finiteVolume = double.IsNaN(data.Volume) || double.IsInfinity(data.Volume) ? 1.0 : data.Volume;
            _volume = Math.Clamp(finiteVolume, 0.0, 2.0);
            _isMuted = data.IsMuted;
            _pan = AudioPanModes.Normalize(data.Pan);
            _locked = data.Locked;
            _prioritySpeaker = data.PrioritySpeaker;
            // Boss starts null and Members starts empty, because the data's leader and member ids
            // are not read here.
            _allowMemberVideo = data.AllowMemberVideo;
        }

        public string Id { get; }
        public string Accent { get; }
        public uint WireId => RelayWire.NetId(Name);
        /// <summary>
        /// WireId is derived from Name, so a rename also raises WireId.
        /// </summary>
        public string Name { get => _name; set { if (Set(ref _name, value)) Raise(nameof(WireId)); } }
        public VoipPlayerVm? Boss { get; private set; }
        public event EventHandler? SharedDefinitionChanged;
        public event EventHandler? PrioritySpeakerChanged;
        public event EventHandler? AllowMemberVideoChanged;
        public event EventHandler? VoiceActivationChanged;
        public event EventHandler? OverlayVisibilityChanged;
        public bool ShowOnOverlay { get => _showOnOverlay; set { if (!Set(ref _showOnOverlay, value)) return; OverlayVisibilityChanged?.Invoke(this, EventArgs.Empty); } }
        public bool IsSelfTransmitting { get => _isSelfTransmitting; set => Set(ref _isSelfTransmitting, value); }
        public bool IsVoiceActivated
        {
            get => _voiceActivated;
            private set
            {
                if (!Set(ref _voiceActivated, value)) return;
                // Switching between VOX and PTT clears the transmit state, so the new mode starts
                // idle. An unchanged value has already returned above.
                IsSelfTransmitting = false;
                Raise(nameof(VoiceModeText));
                VoiceActivationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public string VoiceModeText => IsVoiceActivated ? "VOX" : "PTT";
        public double VoiceActivationThreshold
        {
            get => _voiceActivationThreshold;
            set
            {
                // Out-of-range input is clamped, so 1.5 stores 0.98. If the clamped value equals
                // the stored one, Set returns false and neither the derived properties nor
                // VoiceActivationChanged fire.
                double normalized = Math.Clamp(value, 0.02, 0.98);
                if (!Set(ref _voiceActivationThreshold, normalized)) return;
                Raise(nameof(VoiceThresholdPercent));
                Raise(nameof(VoiceThresholdText));
                VoiceActivationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public double VoiceThresholdPercent
        {
            get => VoiceActivationThreshold * 100.0;
            // Writing 32 stores 0.32. Writing 1 stores 0.01, which the clamp raises to 0.02 and
            // VoiceThresholdText shows as 2%.
            set => VoiceActivationThreshold = value / 100.0;
        }
        public string VoiceThresholdText => VoiceThresholdPercent.ToString("F0", CultureInfo.InvariantCulture) + "%";
        public void SetVoiceActivation(bool active) => IsVoiceActivated = active;
        public bool ShowPersonalVitals { get => _showPersonalVitals; set { if (!Set(ref _showPersonalVitals, value)) return; OverlayVisibilityChanged?.Invoke(this, EventArgs.Empty); } }
        public bool ShowShipVitals { get => _showShipVitals; set { if (!Set(ref _showShipVitals, value)) return; OverlayVisibilityChanged?.Invoke(this, EventArgs.Empty); } }
        public double Volume
        {
            get => _volume;
            set
            {
                double finiteVolume = double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value;
                // Nothing is raised when the clamped value matches the stored one, for example
                // setting 3.0 while already at 2.0.
                if (!Set(ref _volume, Math.Clamp(finiteVolume, 0.0, 2.0))) return;
                Raise(nameof(VolumeText)); Raise(nameof(VolumeBrush)); VolumeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                // Muting leaves Volume untouched, so unmuting restores the same level while
                // EffectiveVolume reads 0 meanwhile.
                if (!Set(ref _isMuted, value)) return;
                Raise(nameof(EffectiveVolume)); Raise(nameof(VolumeText)); Raise(nameof(VolumeBrush)); Raise(nameof(MuteToolTip)); VolumeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public double EffectiveVolume => IsMuted ? 0.0 : Volume;
        public string MuteToolTip => IsMuted ? "UNMUTE NET // AUDIO SILENCED — CLICK TO HEAR THIS NET" : "MUTE NET // CLICK TO SILENCE ALL AUDIO FROM THIS NET";
        public void ToggleMute() => IsMuted = !IsMuted;
        /// <summary>
        /// A volume at or below 0.001 reads MUTE even when not muted. Otherwise it shows a whole
        /// percent, so 1.25 gives 125%.
        /// </summary>
        public string VolumeText => IsMuted || Volume <= 0.001 ? "MUTE" : (Volume * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Red means silent, amber means gain above 1.005 (boosted past about 100%), and anything
        /// else gets the neutral brush.
        /// </summary>
        public Brush VolumeBrush => IsMuted || Volume <= 0.001 ? UiBrushes.Red : Volume > 1.005 ? UiBrushes.Amber : UiBrushes.Muted;
        public void ResetVolume() => Volume = 1.0;
        public event EventHandler? VolumeChanged;

        public string Pan
        {
            get => _pan;
            private set
            {
                // After construction Pan changes only through CyclePan, and every value passes
                // through AudioPanModes.Normalize before it is stored.
                string normalized = AudioPanModes.Normalize(value);
                if (!Set(ref _pan, normalized)) return;
                Raise(nameof(PanLeftActive));
                Raise(nameof(PanRightActive));
                Raise(nameof(PanText));
                Raise(nameof(PanToolTip));
                PanChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool PanLeftActive => Pan is "LEFT" or "BOTH";
        public bool PanRightActive => Pan is "RIGHT" or "BOTH";
        /// <summary>
        /// Any value other than LEFT or RIGHT reads as both ears.
        /// </summary>
        public string PanText => Pan switch { "LEFT" => "LEFT EAR", "RIGHT" => "RIGHT EAR", _ => "BOTH EARS" };
        public string PanToolTip => "OUTPUT: " + PanText + " // CLICK FOR LEFT / RIGHT / BOTH";
        public void CyclePan() => Pan = AudioPanModes.Next(Pan);
        public event EventHandler? PanChanged;
        /// <summary>
        /// Of the settings in this class, only Locked raises SharedDefinitionChanged.
        /// </summary>
        public bool Locked { get => _locked; set { if (!Set(ref _locked, value)) return; Raise(nameof(LockText)); SharedDefinitionChanged?.Invoke(this, EventArgs.Empty); } }
        public string LockText => Locked ? "LOCKED // ADMINS CONTROL MEMBERSHIP" : "UNLOCKED // MEMBERS CAN JOIN";
        public bool PrioritySpeaker { get => _prioritySpeaker; set { if (!Set(ref _prioritySpeaker, value)) return; Raise(nameof(PrioritySpeakerText)); PrioritySpeakerChanged?.Invoke(this, EventArgs.Empty); } }
        public string PrioritySpeakerText => PrioritySpeaker ? "PRIORITY SPEAKER ON // LEADER CUTS OTHER MEMBERS" : "PRIORITY SPEAKER OFF // LEADER CAN BE INTERRUPTED";
        /// <summary>
        /// This also raises CanSelfWatchVideo, which depends on this flag for members who are not
        /// the leader.
        /// </summary>
        public bool AllowMemberVideo { get => _allowMemberVideo; set { if (!Set(ref _allowMemberVideo, value)) return; Raise(nameof(AllowMemberVideoText)); Raise(nameof(CanSelfWatchVideo)); AllowMemberVideoChanged?.Invoke(this, EventArgs.Empty); } }
        public string AllowMemberVideoText => AllowMemberVideo ? "MEMBER VIDEO ON // ALL NET MEMBERS CAN WATCH EACH OTHER'S LIVE FEED" : "MEMBER VIDEO OFF // ONLY GROUP LEADER & ADMIN CAN WATCH LIVE FEEDS";
        public bool IsSelfLeader => Boss?.IsSelf == true;
        public bool IsSelfMember => Members.Any(static member => member.IsSelf);
        /// <summary>
        /// The leader can always watch. A plain member can watch only when AllowMemberVideo is on,
        /// and a non-member never can.
        /// </summary>
        public bool CanSelfWatchVideo => IsSelfLeader || (AllowMemberVideo && IsSelfMember);
        public string BossText => Boss?.DisplayName ?? "UNASSIGNED";
        public string PttKey
        {
            get => _pttKey;
            private set
            {
                // PttKey changes only through SetPttKey and may be null, which HasPttKey and
                // PttDisplay treat as unset.
                if (!Set(ref _pttKey, value)) return;
                Raise(nameof(PttDisplay));
                Raise(nameof(HasPttKey));
            }
        }
        public bool HasPttKey => !string.IsNullOrWhiteSpace(PttKey);
        public string PttDisplay => HasPttKey ? PttKey! : "UNSET";

        public bool TryGetCachedPttBinding(out uint virtualKey, out ModifierKeys modifiers)
        {
            // The key is reparsed only when PttKey differs (ordinal) from the cached source, so
            // repeated calls with the same key reuse the last result. A blank key counts as
            // invalid without calling TryParse. When false is returned, the out values can still
            // hold an earlier binding and should be ignored.
            string? source = PttKey;
            if (!string.Equals(_cachedPttSource, source, StringComparison.Ordinal))
            {
                _cachedPttSource = source;
                _cachedPttValid = !string.IsNullOrWhiteSpace(source) && PttKeyBinding.TryParse(source, out _cachedPttVk, out _cachedPttModifiers);
            }
            virtualKey = _cachedPttVk;
            modifiers = _cachedPttModifiers;
            return _cachedPttValid;
        }

        public bool HasMembers => Members.Count > 0;
        public int MemberCount => Members.Count;
        public string MemberCountText => MemberCount == 1 ? "1 MEMBER" : $"{MemberCount} MEMBERS";
        public bool IsDropTarget { get => _isDropTarget; set => Set(ref _isDropTarget, value); }
        public bool HasKeyConflict { get => _hasKeyConflict; private set => Set(ref _hasKeyConflict, value); }
        public string KeyConflictText { get => _keyConflictText; private set => Set(ref _keyConflictText, value); }
        /// <summary>
        /// Accent names match case-insensitively, and any unknown name falls back to green.
        /// </summary>
        public Brush AccentBrush => Accent.ToLowerInvariant() switch { "cyan" => UiBrushes.Cyan, "amber" => UiBrushes.Amber, "red" => UiBrushes.Red, "blue" => UiBrushes.Blue, "violet" => UiBrushes.Violet, "lime" => UiBrushes.Lime, "orange" => UiBrushes.Orange, "teal" => UiBrushes.Teal, "pink" => UiBrushes.Pink, "yellow" => UiBrushes.Yellow, "ice" => UiBrushes.Ice, "magenta" => UiBrushes.Magenta, "coral" => UiBrushes.Coral, "lavender" => UiBrushes.Lavender, "mint" => UiBrushes.Mint, _ => UiBrushes.Green };
        public bool Contains(VoipPlayerVm player) => Members.Contains(player);
        public int TalkingVersion => _talkingVersion;
        public bool IsMemberTalking(string playerId) => _talkingMembers.Contains(playerId);
        public void SetMemberTalking(string playerId, bool talking)
        {
            // Blank ids are ignored. Adding an id already present, or removing one that is absent,
            // changes nothing, so TalkingVersion moves only on real changes.
            if (string.IsNullOrWhiteSpace(playerId)) return;
            bool changed = talking ? _talkingMembers.Add(playerId) : _talkingMembers.Remove(playerId);
            if (!changed) return;
            _talkingVersion++;
            Raise(nameof(TalkingVersion));
        }
        public void ClearMemberTalking()
        {
            // When nothing is talking, this skips the version bump.
            if (_talkingMembers.Count == 0) return;
            _talkingMembers.Clear();
            _talkingVersion++;
            Raise(nameof(TalkingVersion));
        }

        public bool AddMember(VoipPlayerVm player)
        {
            // A player already in the list by Contains is rejected, and the call returns false.
            if (Members.Contains(player)) return false;
            Members.Add(player); RaiseMembers(); return true;
        }
        public bool RemoveMember(VoipPlayerVm player)
        {
            if (!Members.Remove(player)) return false;
            // The removed player also leaves the talking set. If it was the leader (same
            // instance), the leader is cleared through SetBoss so its dependent properties
            // refresh.
            SetMemberTalking(player.Id, false);
            if (ReferenceEquals(Boss, player)) SetBoss(null);
            RaiseMembers(); return true;
        }
        public void SetMembers(IEnumerable<VoipPlayerVm> players)
        {
            // The list is rebuilt in the given order with repeats skipped, and then talking ids
            // for players missing from the new list are dropped. For example, talking {a,b} with
            // new players {a,c} leaves {a} and bumps TalkingVersion once. The leader is not
            // changed here.
            Members.Clear();
            HashSet<string> retainedIds = new(StringComparer.Ordinal);
            foreach (VoipPlayerVm player in players)
            {
                if (!Members.Contains(player))
                    Members.Add(player);
                retainedIds.Add(player.Id);
            }
            if (_talkingMembers.Count > 0 && _talkingMembers.RemoveWhere(id => !retainedIds.Contains(id)) > 0)
            {
                _talkingVersion++;
                Raise(nameof(TalkingVersion));
            }
            RaiseMembers();
        }
        /// <summary>
        /// There is no equality check, so every call raises the leader-dependent properties, even
        /// with the same player.
        /// </summary>
        public void SetBoss(VoipPlayerVm? player) { Boss = player; Raise(nameof(BossText)); Raise(nameof(IsSelfLeader)); Raise(nameof(CanSelfWatchVideo)); }
        /// <summary>
        /// The key is normalized, so " ctrl+f1 " becomes "CTRL+F1" and a blank key becomes null.
        /// IsSelfTransmitting is cleared whenever the key is set.
        /// </summary>
        public void SetPttKey(string? key) { PttKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToUpperInvariant(); IsSelfTransmitting = false; }
        
        /// <summary>
        /// Blank or null text means no conflict, and null is stored as an empty string.
        /// </summary>
        public void SetConflict(string text) => (HasKeyConflict, KeyConflictText) = (!string.IsNullOrWhiteSpace(text), text ?? "");
        /// <summary>
        /// Writes the state back in the shape the constructor reads, with BossId null when there is
        /// no leader and MemberIds in list order.
        /// </summary>
        public VoipNetData ToData() => new() { Id = Id, Name = Name, Accent = Accent, ShowOnOverlay = ShowOnOverlay, ShowPersonalVitals = ShowPersonalVitals, ShowShipVitals = ShowShipVitals, Volume = Volume, IsMuted = IsMuted, Pan = Pan, Locked = Locked, PrioritySpeaker = PrioritySpeaker, AllowMemberVideo = AllowMemberVideo, BossId = Boss?.Id, PttKey = PttKey, VoiceActivated = IsVoiceActivated, VoiceActivationThreshold = VoiceActivationThreshold, MemberIds = Members.Select(player => player.Id).ToList() };
        /// <summary>
        /// Refreshes every property derived from Members and must follow any change to the list.
        /// </summary>
        private void RaiseMembers() { Raise(nameof(HasMembers)); Raise(nameof(MemberCount)); Raise(nameof(MemberCountText)); Raise(nameof(IsSelfMember)); Raise(nameof(CanSelfWatchVideo)); }
    }
}
