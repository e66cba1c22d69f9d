/*
 * Holds only string constants, each a dotted key whose first segment (menu, setup, hud, log,
 * online, creator and others) groups related labels. Nothing here looks up, formats or changes
 * text, so the class holds no state and needs no call order. Most members are compile-time
 * constants. Five are static readonly stems that end in a dot; appending a segment to one of them
 * forms a full key at runtime. The section headings only group fields in the source, and a key's
 * group comes from the prefix in its value, which does not always match the heading it sits under.
 */
namespace EltaTia.Client.Data;

/// <summary>
/// Stable string keys for every label the client displays.
/// </summary>
public static class TextKeys
{
    // -- Main menu -------------------------------------------------------
    public const string AppTitle       = "app.title";
    /// <summary>
    /// Each const value is copied by the compiler into every place that reads it, including other
    /// assemblies. Changing a value therefore takes effect only after those callers are rebuilt,
    /// while renaming the field changes only source code.
    /// </summary>
    public const string MenuHotseat    = "menu.hotseat";
    public const string MenuContinue   = "menu.continue";
    public const string MenuCreator    = "menu.creator";
    public const string MenuSettings   = "menu.settings";
    public const string MenuQuit       = "menu.quit";
    public const string MenuSubtitle   = "menu.subtitle";
    public const string MenuTagline    = "menu.tagline";

    // -- Pre-game setup --------------------------------------------------
    public const string SetupTitle      = "setup.title";
    public const string SetupPlayerName = "setup.playerName";
    public const string SetupDeck       = "setup.deck";
    public const string SetupStart      = "setup.start";
    public const string SetupDefaultName = "setup.defaultName";
    /// <summary>
    /// The value of this key starts with menu., although it is declared among the setup keys.
    /// Anything that groups keys by prefix will find it with the main menu keys.
    /// </summary>
    public const string MenuComputer    = "menu.computer";
    /// <summary>
    /// The computer-game setup has its own title key but reuses the setup. prefix, so it shares a
    /// group with the hotseat setup keys.
    /// </summary>
    public const string SetupComputerTitle = "setup.computerTitle";
    public const string SetupYourName    = "setup.yourName";
    public const string SetupYourDeck    = "setup.yourDeck";
    public const string SetupComputerDeck = "setup.computerDeck";
    public const string SetupLevel      = "setup.level";
    /// <summary>
    /// The three difficulty keys use their own level. prefix rather than setup., so they form a
    /// separate group of three.
    /// </summary>
    public const string LevelEasy       = "level.easy";
    public const string LevelMedium     = "level.medium";
    public const string LevelHard       = "level.hard";
    /// <summary>
    /// This key is the only one in the class under a player. prefix. The name-field keys
    /// SetupPlayerName and SettingsPlayerName carry setup. and settings. instead.
    /// </summary>
    public const string ComputerName    = "player.computer";
    public const string PromptComputerThinking = "prompt.computerThinking";
    /// <summary>
    /// computer.failed is the only key under the computer. segment. It is separate from
    /// PromptComputerThinking, which lives under prompt.
    /// </summary>
    public const string ComputerFailed       = "computer.failed";

    // -- Hand-over overlay ----------------------------------------------
    public const string HandoverTitle = "handover.title";
    /// <summary>
    /// The title and the hint are separate keys, so either text can change without the other.
    /// </summary>
    public const string HandoverHint  = "handover.hint";

    // -- Game over -------------------------------------------------------
    public const string GameOverTitle = "gameOver.title";
    /// <summary>
    /// Rematch and return-to-menu are distinct keys under gameOver., apart from the end. reason
    /// keys that follow.
    /// </summary>
    public const string GameOverRematch = "gameOver.rematch";
    public const string GameOverMenu  = "gameOver.menu";
    /// <summary>
    /// The end. keys are a separate segment from gameOver.; GameOverNoWinner sits among them but
    /// keeps the gameOver. prefix.
    /// </summary>
    public const string EndLeaderCaptured         = "end.leaderCaptured";
    /// <summary>
    /// The field name is shorter than its value, simultaneousLeaderCapture. A search for the key
    /// text will not find the field by its name.
    /// </summary>
    public const string EndSimultaneous           = "end.simultaneousLeaderCapture";
    public const string EndDeckedOut              = "end.deckedOut";
    public const string EndConceded               = "end.conceded";
    public const string GameOverNoWinner          = "gameOver.noWinner";
    /// <summary>
    /// The disconnect, absence, abort, server-update and error reasons each get their own key
    /// rather than sharing one generic text.
    /// </summary>
    public const string EndDisconnected           = "end.disconnected";
    public const string EndAbsent                 = "end.absent";
    public const string EndAborted                = "end.aborted";
    public const string EndServerUpdate           = "end.serverUpdate";
    public const string EndError                  = "end.error";

    // -- Settings --------------------------------------------------------
    public const string SettingsSpeed       = "settings.speed";
    /// <summary>
    /// The settings keys that name a setting use camelCase after settings.; their option values
    /// follow below as separate keys.
    /// </summary>
    public const string SettingsFullscreen  = "settings.fullscreen";
    public const string SettingsResolution  = "settings.resolution";
    public const string SettingsBack        = "settings.back";
    public const string SettingsView        = "settings.view";
    /// <summary>
    /// ViewTable and ViewTop drop the Settings part of the field name, but their values still begin
    /// with settings., the same as the SettingsView key they belong with.
    /// </summary>
    public const string ViewTable           = "settings.viewTable";
    public const string ViewTop             = "settings.viewTop";
    public const string SettingsCardLayout  = "settings.cardLayout";
    /// <summary>
    /// Unlike the constants around it, this stem is static readonly. It is read at runtime instead
    /// of being copied into callers, and it cannot appear in a switch case label, an attribute
    /// argument or a default parameter value. Because of the trailing dot, appending a segment such
    /// as a gives settings.cardLayout.a, which stays distinct from SettingsCardLayout, whose value
    /// has no trailing dot.
    /// </summary>
    public static readonly string CardLayoutPrefix = "settings.cardLayout.";
    public const string SettingsBattlefield = "settings.battlefield";
    public const string SettingsAmbientMotion = "settings.ambientMotion";
    public const string SettingsGraphics    = "settings.graphics";
    /// <summary>
    /// Every graphics option is a full const key rather than a stem plus a suffix, so each option
    /// can be matched in a switch case label.
    /// </summary>
    public const string GraphicsLow         = "settings.graphicsLow";
    public const string GraphicsMedium      = "settings.graphicsMedium";
    public const string GraphicsHigh        = "settings.graphicsHigh";
    public const string SettingsEffects     = "settings.effects";
    /// <summary>
    /// The effects options Full, Subtle and Off each have their own key, in the same pattern as the
    /// graphics options above.
    /// </summary>
    public const string EffectsFull         = "settings.effectsFull";
    public const string EffectsSubtle       = "settings.effectsSubtle";
    public const string EffectsOff          = "settings.effectsOff";
    public const string SettingsCameraShake = "settings.cameraShake";
    /// <summary>
    /// The native-resolution choice is its own key under settings., separate from
    /// SettingsResolution, which names the setting itself.
    /// </summary>
    public const string ResolutionNative    = "settings.resolutionNative";
    /// <summary>
    /// The error, startupError and autosave keys sit in the settings block but carry their own
    /// error., startupError. and autosave. prefixes.
    /// </summary>
    public const string ErrorTitle          = "error.title";
    public const string ErrorSaved          = "error.saved";
    public const string ErrorBack           = "error.back";
    /// <summary>
    /// The startup error title is separate from ErrorTitle, so the two failure screens can be
    /// worded differently.
    /// </summary>
    public const string StartupErrorTitle   = "startupError.title";
    public const string AutosaveBroken      = "autosave.broken";

    // -- Playing ---------------------------------------------------------
    public const string TurnLabel      = "hud.turn";
    /// <summary>
    /// The eight step. keys below cover the in-game steps and the pre-game steps (leader selection,
    /// keep selection, mulligan, setup recruit, escalation) in one group.
    /// </summary>
    public const string StepPreparation = "step.preparation";
    public const string StepCombat     = "step.combat";
    public const string StepEmplacement = "step.emplacement";
    public const string StepLeaderSelection = "step.leaderSelection";
    public const string StepKeepSelection   = "step.keepSelection";
    public const string StepMulligan        = "step.mulligan";
    public const string StepSetupRecruit    = "step.setupRecruit";
    public const string StepEscalation      = "step.escalation";
    /// <summary>
    /// YourTurn and OpponentTurn are separate keys, and so are YouHavePriority and PriorityHolder,
    /// so each side's text can differ.
    /// </summary>
    public const string YourTurn       = "hud.yourTurn";
    public const string OpponentTurn   = "hud.opponentTurn";
    public const string YouHavePriority = "hud.priority";
    public const string PriorityHolder = "hud.priorityHolder";
    public const string EndPhase       = "hud.endPhase";
    public const string Pass           = "hud.pass";
    public const string Done           = "hud.done";
    /// <summary>
    /// hud.cancel and hud.ok differ from CreatorCancel and CreatorOk, so the game screen and the
    /// creator can word these buttons separately.
    /// </summary>
    public const string Cancel         = "hud.cancel";
    public const string Log            = "hud.log";
    public const string Cascade        = "hud.cascade";
    public const string CascadeMore    = "hud.cascadeMore";
    /// <summary>
    /// HandCountOne is its own full key, not HandCount with a suffix appended at runtime.
    /// </summary>
    public const string HandCount      = "hud.handCount";
    public const string HandCountOne   = "hud.handCountOne";
    /// <summary>
    /// hud.atTurn, hud.menu, hud.concede and hud.details share the hud. group with the buttons
    /// above.
    /// </summary>
    public const string AtTurn         = "hud.atTurn";
    public const string HudMenu        = "hud.menu";
    public const string Concede        = "hud.concede";
    public const string Details        = "hud.details";
    /// <summary>
    /// The pause keys use a pause. prefix of their own, apart from HudMenu, which stays under hud.
    /// </summary>
    public const string PauseTitle     = "pause.title";
    public const string PauseResume    = "pause.resume";
    public const string PauseMenu      = "pause.menu";
    /// <summary>
    /// game.backToWorkshop is the only key in the class under a game. segment.
    /// </summary>
    public const string BackToWorkshop = "game.backToWorkshop";
    /// <summary>
    /// The concede confirmation and its yes button use concede., while the button that opens it,
    /// Concede, is hud.concede.
    /// </summary>
    public const string ConcedeConfirm = "concede.confirm";
    public const string ConcedeYes     = "concede.yes";
    /// <summary>
    /// hud.commandRejected sits with the HUD keys, not under log. or prompt.
    /// </summary>
    public const string CommandRejected = "hud.commandRejected";
    public const string Ok             = "hud.ok";
    public const string TurnBanner     = "hud.turnBanner";
    /// <summary>
    /// The three speed options are declared among the playing keys, but their values start with
    /// settings., beside SettingsSpeed.
    /// </summary>
    public const string SpeedNormal  = "settings.speedNormal";
    public const string SpeedFast    = "settings.speedFast";
    public const string SpeedInstant = "settings.speedInstant";
    /// <summary>
    /// Four zone. keys name the deck, elysium, exile and event zones.
    /// </summary>
    public const string ZoneDeck     = "zone.deck";
    public const string ZoneElysium  = "zone.elysium";
    public const string ZoneExile    = "zone.exile";
    public const string ZoneEvent    = "zone.event";
    /// <summary>
    /// The four focus. keys name the source/target and attacker/defender roles as separate texts.
    /// </summary>
    public const string FocusSource  = "focus.source";
    public const string FocusTarget  = "focus.target";
    public const string FocusAttacker = "focus.attacker";
    public const string FocusDefender = "focus.defender";
    /// <summary>
    /// The prompt. keys for the pre-game steps come first and are separate from the step. keys, so
    /// a step's name and the prompt shown during it are different keys.
    /// </summary>
    public const string PromptChooseLeader = "prompt.chooseLeader";
    public const string PromptMulligan     = "prompt.mulligan";
    public const string PromptKeep         = "prompt.keep";
    public const string PromptSetupRecruit = "prompt.setupRecruit";
    public const string PromptEscalation   = "prompt.escalation";
    /// <summary>
    /// PromptMainPhase and PromptPriority are distinct from the HUD keys EndPhase and
    /// YouHavePriority, which have their own values.
    /// </summary>
    public const string PromptMainPhase   = "prompt.mainPhase";
    public const string PromptPriority    = "prompt.priority";
    public const string PromptChooseSlot  = "prompt.chooseSlot";
    public const string PromptChooseTarget = "prompt.chooseTarget";
    public const string PromptChooseAction = "prompt.chooseAction";
    public const string PromptChooseCards  = "prompt.chooseCards";
    public const string PromptPlaceEffects = "prompt.placeEffects";
    public const string PromptTeleport     = "prompt.teleport";
    public const string PromptEffectTarget = "prompt.effectTarget";
    public const string PromptDiscard      = "prompt.discard";
    public const string PromptEnlist       = "prompt.enlist";
    /// <summary>
    /// Looking at the top cards has two prompt keys, ending in Hand and in Bottom. Each is a full
    /// const key rather than one stem with a suffix.
    /// </summary>
    public const string PromptLookAtTopHand = "prompt.lookAtTopHand";
    public const string PromptLookAtTopBottom = "prompt.lookAtTopBottom";
    /// <summary>
    /// The four target. keys (soul, captured soul, soul spot, realm) sit among the prompt keys but
    /// use their own target. prefix.
    /// </summary>
    public const string TargetSoul         = "target.soul";
    public const string TargetCapturedSoul = "target.capturedSoul";
    public const string TargetSoulSpot     = "target.soulSpot";
    public const string TargetRealm        = "target.realm";
    /// <summary>
    /// Ordering effects, choosing a number and waiting close the prompt. group.
    /// </summary>
    public const string PromptOrderEffects = "prompt.orderEffects";
    public const string PromptChooseNumber = "prompt.chooseNumber";
    public const string PromptWaiting      = "prompt.waiting";
    /// <summary>
    /// The nine action. keys are separate from the log. keys that record the same kinds of moves,
    /// for example action.recruit next to log.recruited.
    /// </summary>
    public const string ActionRecruit = "action.recruit";
    public const string ActionCast     = "action.cast";
    public const string ActionEquip    = "action.equip";
    public const string ActionLayAmbush = "action.layAmbush";
    public const string ActionInvoke   = "action.invoke";
    public const string ActionAttack   = "action.attack";
    public const string ActionActivate = "action.activate";
    /// <summary>
    /// ActionSetOff and ActionUseTrigger keep camelCase after action., like the other multi-word
    /// action keys.
    /// </summary>
    public const string ActionSetOff   = "action.setOff";
    public const string ActionUseTrigger = "action.useTrigger";

    // -- Log lines -------------------------------------------------------
    public const string LogDrew        = "log.drew";
    /// <summary>
    /// LogDrewHidden is a separate key from LogDrew, not a variant chosen by adding a suffix.
    /// </summary>
    public const string LogDrewHidden  = "log.drewHidden";
    public const string LogRecruited   = "log.recruited";
    public const string LogCast        = "log.cast";
    public const string LogEquipped    = "log.equipped";
    public const string LogLaidAmbush  = "log.laidAmbush";
    public const string LogSetOff      = "log.setOff";
    public const string LogInvoked     = "log.invoked";
    public const string LogAttack      = "log.attack";
    public const string LogDamage      = "log.damage";
    public const string LogHealed      = "log.healed";
    public const string LogCaptured    = "log.captured";
    public const string LogShattered   = "log.shattered";
    public const string LogEffect      = "log.effect";
    /// <summary>
    /// Negated, resolved and fizzled are three distinct log. keys.
    /// </summary>
    public const string LogNegated     = "log.negated";
    public const string LogResolved    = "log.resolved";
    public const string LogFizzled     = "log.fizzled";
    public const string LogDiscarded   = "log.discarded";
    public const string LogExiled      = "log.exiled";
    public const string LogRevealed    = "log.revealed";
    public const string LogReturned    = "log.returned";
    public const string LogTeleported  = "log.teleported";
    /// <summary>
    /// log.turn and log.step are separate from the HUD turn label and the step. names, so log
    /// entries can be worded on their own.
    /// </summary>
    public const string LogTurn        = "log.turn";
    public const string LogStep        = "log.step";
    public const string LogPassed      = "log.passed";
    public const string LogShuffled    = "log.shuffled";
    public const string LogLookedAt    = "log.lookedAt";
    public const string LogChoice      = "log.choice";
    /// <summary>
    /// LogMulliganOpponent is a full key of its own beside LogMulligan.
    /// </summary>
    public const string LogMulligan    = "log.mulligan";
    public const string LogMulliganOpponent = "log.mulliganOpponent";
    public const string LogLeaderChosen = "log.leaderChosen";
    /// <summary>
    /// log.gameOver and log.gameAborted are distinct from the gameOver. and end. keys used on the
    /// game-over screen.
    /// </summary>
    public const string LogGameOver    = "log.gameOver";
    public const string LogGameAborted = "log.gameAborted";

    // -- Online ----------------------------------------------------------
    public const string MenuOnline              = "menu.online";
    public const string MenuOnlineContinue      = "menu.onlineContinue";
    public const string OnlineTitle             = "online.title";
    public const string OnlineServer            = "online.server";
    public const string OnlineConnecting        = "online.connecting";
    /// <summary>
    /// Unreachable, closed, lost and protocol are four separate connection-failure keys under
    /// online.
    /// </summary>
    public const string OnlineUnreachable       = "online.unreachable";
    public const string OnlineClosed            = "online.closed";
    public const string OnlineLost              = "online.lost";
    public const string OnlineProtocol          = "online.protocol";
    public const string OnlineRetry             = "online.retry";
    public const string OnlineCreate            = "online.create";
    public const string OnlineJoin              = "online.join";
    public const string OnlineHostHere          = "online.hostHere";
    /// <summary>
    /// The time-limit setting and its two options, off and normal, follow the same
    /// one-key-per-option pattern as the settings block.
    /// </summary>
    public const string OnlineTimeLimit         = "online.timeLimit";
    public const string OnlineTimeOff           = "online.timeOff";
    public const string OnlineTimeNormal        = "online.timeNormal";
    public const string OnlineCode              = "online.code";
    public const string OnlineStart             = "online.start";
    public const string OnlineLobbyTitle        = "online.lobbyTitle";
    /// <summary>
    /// online.lobbyCode is distinct from OnlineCode, so the code field and the lobby's code display
    /// can carry different texts.
    /// </summary>
    public const string OnlineLobbyCode         = "online.lobbyCode";
    public const string OnlineCopy              = "online.copy";
    public const string OnlineWaiting           = "online.waiting";
    public const string OnlineReady             = "online.ready";
    /// <summary>
    /// OnlineSeatReady and OnlineSeatWaiting are per-seat keys, distinct from OnlineReady and
    /// OnlineWaiting.
    /// </summary>
    public const string OnlineSeatReady         = "online.seatReady";
    public const string OnlineSeatWaiting       = "online.seatWaiting";
    public const string OnlineLeave             = "online.leave";
    public const string OnlineHostAddresses     = "online.hostAddresses";
    /// <summary>
    /// The value segment hostFailed is camelCase like the rest; these keys end after one segment
    /// under online.
    /// </summary>
    public const string OnlineHostFailed       = "online.hostFailed";
    /// <summary>
    /// The last segment of these five refused keys keeps capital letters (UnknownCode, MatchFull),
    /// while OnlineRefusedOther ends in lower-case other. Under ordinal comparison,
    /// online.refused.UnknownCode and online.refused.unknownCode are different keys.
    /// </summary>
    public const string OnlineRefusedUnknownCode  = "online.refused.UnknownCode";
    public const string OnlineRefusedMatchFull    = "online.refused.MatchFull";
    public const string OnlineRefusedInvalidDeck  = "online.refused.InvalidDeck";
    public const string OnlineRefusedClosed       = "online.refused.Closed";
    public const string OnlineRefusedTooManyAttempts = "online.refused.TooManyAttempts";
    public const string OnlineRefusedOther      = "online.refused.other";
    /// <summary>
    /// The update keys nest one level deeper, under online.update., with separate texts for the
    /// title, the body, an outdated server and the download button.
    /// </summary>
    public const string OnlineUpdateTitle      = "online.update.title";
    public const string OnlineUpdateText        = "online.update.text";
    public const string OnlineUpdateServerOld   = "online.update.serverOld";
    public const string OnlineUpdateDownload    = "online.update.download";
    /// <summary>
    /// online.rejected. has three full keys (full, maintenance, name), kept apart from the
    /// online.refused. group above.
    /// </summary>
    public const string OnlineRejectedFull      = "online.rejected.full";
    public const string OnlineRejectedMaintenance = "online.rejected.maintenance";
    public const string OnlineRejectedName      = "online.rejected.name";
    /// <summary>
    /// The name dialog has its own title, hint and ok keys under online.name., separate from
    /// CreatorOk and Ok.
    /// </summary>
    public const string OnlineNameTitle         = "online.name.title";
    public const string OnlineNameHint          = "online.name.hint";
    public const string OnlineNameOk            = "online.name.ok";
    /// <summary>
    /// Lost, back and left are three distinct opponent states, each with a full key.
    /// </summary>
    public const string OnlineOpponentLost      = "online.opponentLost";
    public const string OnlineOpponentBack      = "online.opponentBack";
    public const string OnlineOpponentLeft      = "online.opponentLeft";
    public const string OnlineReconnecting      = "online.reconnecting";
    public const string OnlineGiveUp            = "online.giveUp";
    /// <summary>
    /// Waiting for a rematch and being offered one are two keys, so each side sees its own text.
    /// </summary>
    public const string OnlineRematchWaiting    = "online.rematchWaiting";
    public const string OnlineRematchOffered    = "online.rematchOffered";
    public const string OnlineClock             = "online.clock";
    public const string OnlineRestarting        = "online.restarting";
    /// <summary>
    /// online.badServer is separate from the refusal and rejection groups.
    /// </summary>
    public const string OnlineBadServer         = "online.badServer";

    // -- Card creator ----------------------------------------------------
    public const string CreatorUploadData = "creator.uploadData";

    /// <summary>
    /// These three keys come straight after the card creator heading, but their values start with
    /// settings., so by prefix they belong with the settings keys.
    /// </summary>
    public const string SettingsPlayerName = "settings.playerName";
    public const string SettingsServer     = "settings.server";
    public const string SettingsProjectData = "settings.projectData";

    /// <summary>
    /// The detail. keys are distinct from the creator stat keys and from HUD text. For example,
    /// detail.hp and creator.stat.hp are separate keys.
    /// </summary>
    public const string DetailDamage      = "detail.damage";
    public const string DetailHp          = "detail.hp";
    public const string DetailCannotAttack = "detail.cannotAttack";
    public const string DetailFaceDown    = "detail.faceDown";
    public const string DetailCaptured    = "detail.captured";
    public const string DetailEffect      = "detail.effect";
    /// <summary>
    /// detail.negated, popup.negated, cascade.negated and log.negated are four separate keys, one
    /// for each place a negation is shown.
    /// </summary>
    public const string DetailNegated     = "detail.negated";

    public const string PopupNegated   = "popup.negated";
    /// <summary>
    /// cascade.negated uses a cascade. prefix, while Cascade and CascadeMore above use hud.
    /// </summary>
    public const string CascadeNegated = "cascade.negated";

    /// <summary>
    /// Four duration. keys. The second field's name is shorter than its value,
    /// untilEndOfOpponentsNextTurn, so a search for that text will not match the field name.
    /// </summary>
    public const string DurationThisTurn            = "duration.thisTurn";
    public const string DurationOpponentsNextTurn   = "duration.untilEndOfOpponentsNextTurn";
    /// <summary>
    /// Keys about effects lasting while on the field, or while their source is active, end the
    /// duration group.
    /// </summary>
    public const string DurationWhileOnField        = "duration.whileOnField";
    public const string DurationWhileSourceActive   = "duration.whileSourceActive";

    /// <summary>
    /// Five creator.status. keys cover read-only, unsaved, saved, clean and checking. Each is a
    /// full key.
    /// </summary>
    public const string CreatorStatusReadOnly  = "creator.status.readOnly";
    public const string CreatorStatusUnsaved   = "creator.status.unsaved";
    public const string CreatorStatusSaved     = "creator.status.saved";
    public const string CreatorStatusClean     = "creator.status.clean";
    public const string CreatorStatusChecking  = "creator.status.checking";

    /// <summary>
    /// The creator's toolbar labels and their tooltips are separate keys. For example, creator.undo
    /// and creator.undoTip can change independently.
    /// </summary>
    public const string CreatorTitle        = "creator.title";
    public const string CreatorBack         = "creator.back";
    /// <summary>
    /// Two mode keys, cards and keywords, under creator.mode.
    /// </summary>
    public const string CreatorModeCards    = "creator.mode.cards";
    public const string CreatorModeKeywords = "creator.mode.keywords";
    public const string CreatorUndo         = "creator.undo";
    public const string CreatorRedo         = "creator.redo";
    public const string CreatorUndoTip      = "creator.undoTip";
    public const string CreatorRedoTip      = "creator.redoTip";
    public const string CreatorSave         = "creator.save";
    public const string CreatorSaveTip      = "creator.saveTip";
    public const string CreatorTest         = "creator.test";
    public const string CreatorTestTip      = "creator.testTip";

    /// <summary>
    /// The set keys share creator. with no deeper segment, unlike the nested creator.status. and
    /// creator.mode. groups.
    /// </summary>
    public const string CreatorSet         = "creator.set";
    public const string CreatorNoSet       = "creator.noSet";
    public const string CreatorSetBroken   = "creator.setBroken";
    public const string CreatorNewSet      = "creator.newSet";
    public const string CreatorSetName     = "creator.setName";
    /// <summary>
    /// The invalid-set-name message is its own key, apart from CreatorSetName, which labels the
    /// field.
    /// </summary>
    public const string CreatorSetNameInvalid = "creator.setNameInvalid";

    public const string CreatorSearch     = "creator.search";
    /// <summary>
    /// creator.filter.all nests one level deeper than the neighbouring search and list keys.
    /// </summary>
    public const string CreatorFilterAll  = "creator.filter.all";
    /// <summary>
    /// creator.rankValue is distinct from CreatorFieldRank, creator.field.rank.
    /// </summary>
    public const string CreatorRankValue  = "creator.rankValue";
    public const string CreatorListEmpty  = "creator.listEmpty";

    /// <summary>
    /// The card-list actions (new, duplicate, delete, move to set, change id) are flat creator.
    /// keys, apart from CreatorBeDuplicate and CreatorEditDuplicate.
    /// </summary>
    public const string CreatorNewCard     = "creator.newCard";
    public const string CreatorDuplicate   = "creator.duplicate";
    public const string CreatorDelete      = "creator.delete";
    public const string CreatorMoveToSet   = "creator.moveToSet";
    public const string CreatorChangeId    = "creator.changeId";
    public const string CreatorNewId       = "creator.newId";
    /// <summary>
    /// The change-id warning, the target set and no-other-set texts are separate keys, shown with
    /// the move and change-id actions.
    /// </summary>
    public const string CreatorChangeIdWarning = "creator.changeIdWarning";
    public const string CreatorTargetSet   = "creator.targetSet";
    public const string CreatorNoOtherSet  = "creator.noOtherSet";
    public const string CreatorDeleteConfirm = "creator.deleteConfirm";
    /// <summary>
    /// creator.notPossible, creator.ok and creator.cancel serve the creator dialogs and differ from
    /// the HUD's hud.ok and hud.cancel.
    /// </summary>
    public const string CreatorNotPossible = "creator.notPossible";
    public const string CreatorOk          = "creator.ok";
    public const string CreatorCancel      = "creator.cancel";

    /// <summary>
    /// Four section keys under creator.section.; rulesText here is distinct from CreatorRulesText
    /// (creator.rules.text).
    /// </summary>
    public const string CreatorSectionBasic    = "creator.section.basic";
    public const string CreatorSectionKeywords = "creator.section.keywords";
    public const string CreatorSectionEffects  = "creator.section.effects";
    public const string CreatorSectionRulesText = "creator.section.rulesText";

    /// <summary>
    /// A pending-slot key and a no-card key, both flat under creator.
    /// </summary>
    public const string CreatorSlotPending = "creator.slotPending";
    public const string CreatorNoCard      = "creator.noCard";

    /// <summary>
    /// The field-label keys nest under creator.field.. CreatorFieldArt's value ends in artRef, not
    /// art.
    /// </summary>
    public const string CreatorFieldId          = "creator.field.id";
    public const string CreatorFieldName        = "creator.field.name";
    public const string CreatorFieldType        = "creator.field.type";
    public const string CreatorFieldRank        = "creator.field.rank";
    public const string CreatorFieldAttribute   = "creator.field.attribute";
    public const string CreatorFieldStats       = "creator.field.stats";
    public const string CreatorFieldLeader      = "creator.field.leader";
    public const string CreatorFieldFlavor      = "creator.field.flavor";
    public const string CreatorFieldDesignNotes = "creator.field.designNotes";
    public const string CreatorFieldArt         = "creator.field.artRef";
    /// <summary>
    /// The three stat keys use creator.stat., separate from the detail. keys shown in play.
    /// </summary>
    public const string CreatorStatAtk          = "creator.stat.atk";
    public const string CreatorStatDef          = "creator.stat.def";
    public const string CreatorStatHp           = "creator.stat.hp";
    /// <summary>
    /// creator.artNone is flat, unlike the creator.art. keys declared further down.
    /// </summary>
    public const string CreatorArtNone          = "creator.artNone";

    public const string CreatorPreview = "creator.preview";
    public const string CreatorSuggestion = "creator.suggestion";
    /// <summary>
    /// This value adds a segment to CreatorPreview's value, creator.preview, so one key's text is a
    /// dotted extension of another's.
    /// </summary>
    public const string CreatorTextOverflow = "creator.preview.textOverflow";

    /// <summary>
    /// Export keys nest under creator.export.; doneOne is a full key of its own, not done with a
    /// suffix.
    /// </summary>
    public const string CreatorExportCard     = "creator.export.card";
    public const string CreatorExportAll      = "creator.export.all";
    public const string CreatorExportDone     = "creator.export.done";
    public const string CreatorExportDoneOne  = "creator.export.doneOne";
    public const string CreatorExportFailed   = "creator.export.failed";

    public const string CreatorFindings          = "creator.findings";
    /// <summary>
    /// creator.findingsCount has no dot before Count, while creator.findings.errorsOnly and
    /// creator.findings.more nest under creator.findings.
    /// </summary>
    public const string CreatorFindingsCount     = "creator.findingsCount";
    public const string CreatorFindingsNone      = "creator.findingsNone";
    public const string CreatorFindingsErrorsOnly = "creator.findings.errorsOnly";
    public const string CreatorFindingsMore      = "creator.findings.more";
    /// <summary>
    /// creator.findingsGroup, without a trailing dot, is a full key. The stem on the next line
    /// differs from it only by that dot.
    /// </summary>
    public const string CreatorFindingsGroup     = "creator.findingsGroup";
    /// <summary>
    /// This static readonly stem is appended to at runtime, so it cannot be used in constant
    /// expressions. Appending x gives creator.findingsGroup.x, which can never equal
    /// CreatorFindingsGroup.
    /// </summary>
    public static readonly string CreatorFindingsGroupPrefix = "creator.findingsGroup.";

    /// <summary>
    /// Two location keys for findings, for the keywords and the deck, nested under
    /// creator.findings..
    /// </summary>
    public const string CreatorFindingsLocKeywords = "creator.findings.locKeywords";
    public const string CreatorFindingsLocDeck     = "creator.findings.locDeck";

    /// <summary>
    /// Two severity keys, error and warning, under creator.severity..
    /// </summary>
    public const string CreatorSeverityError   = "creator.severity.error";
    public const string CreatorSeverityWarning = "creator.severity.warning";

    public const string CreatorEditField = "creator.editField";

    /// <summary>
    /// The leave dialog has separate keys for its title, its text and the JSON-drafts case, plus
    /// distinct discard and save-invalid options.
    /// </summary>
    public const string CreatorLeaveTitle = "creator.leaveTitle";
    public const string CreatorLeaveText  = "creator.leaveText";
    public const string CreatorLeaveJsonDrafts = "creator.leaveJsonDrafts";
    public const string CreatorJsonDraftInvalid = "creator.jsonDraftInvalid";
    public const string CreatorDiscard    = "creator.discard";
    public const string CreatorSaveInvalid = "creator.saveInvalid";

    /// <summary>
    /// The conflict dialog has title, text, reload and overwrite keys. The failure keys after them
    /// cover save, write, reload, open and action errors, one key each.
    /// </summary>
    public const string CreatorConflictTitle = "creator.conflictTitle";
    public const string CreatorConflictText  = "creator.conflictText";
    public const string CreatorConflictReload = "creator.conflictReload";
    public const string CreatorConflictOverwrite = "creator.conflictOverwrite";
    public const string CreatorSaveFailed    = "creator.saveFailed";
    public const string CreatorWriteError    = "creator.writeError";
    public const string CreatorReloadFailed  = "creator.reloadFailed";
    public const string CreatorSavedNoticeTitle = "creator.savedNoticeTitle";
    public const string CreatorReloadNotLoaded = "creator.reloadNotLoaded";
    /// <summary>
    /// Reloading is refused with different texts for not-loaded and game-running, so two keys.
    /// </summary>
    public const string CreatorReloadGameRunning = "creator.reloadGameRunning";
    public const string CreatorOpenFailed    = "creator.openFailed";
    public const string CreatorActionFailed  = "creator.actionFailed";

    /// <summary>
    /// Test-game keys nest under creator.test.. The no-decks and no-seed messages are distinct from
    /// the general test failure.
    /// </summary>
    public const string CreatorTestTitle = "creator.test.title";
    public const string CreatorTestCard  = "creator.test.card";
    public const string CreatorTestDeck1 = "creator.test.deck1";
    public const string CreatorTestDeck2 = "creator.test.deck2";
    public const string CreatorTestBoth  = "creator.test.both";
    public const string CreatorTestStart = "creator.test.start";
    public const string CreatorTestFailed = "creator.test.failed";
    public const string CreatorTestNoDecks = "creator.test.noDecks";
    public const string CreatorTestNoSeed  = "creator.test.noSeed";

    /// <summary>
    /// Art-picking keys nest under creator.art.. The two edit entries that follow use creator.edit.
    /// instead.
    /// </summary>
    public const string CreatorArtPick        = "creator.art.pick";
    public const string CreatorArtPickTitle   = "creator.art.pickTitle";
    public const string CreatorArtRemove      = "creator.art.remove";
    public const string CreatorArtUnreadable  = "creator.art.unreadable";
    public const string CreatorArtCopyFailed  = "creator.art.copyFailed";
    public const string CreatorArtReplaceTitle = "creator.art.replaceTitle";
    public const string CreatorArtReplaceText = "creator.art.replaceText";
    public const string CreatorArtReplace     = "creator.art.replace";
    /// <summary>
    /// creator.edit.artSet and creator.edit.artRemove share the creator.edit. group used by the
    /// edit keys further down.
    /// </summary>
    public const string CreatorEditArtSet     = "creator.edit.artSet";
    public const string CreatorEditArtRemove  = "creator.edit.artRemove";

    /// <summary>
    /// The creator.be. keys form one group. Tooltip keys end in Tip, e.g. expressionTip beside
    /// expression.
    /// </summary>
    public const string CreatorBeExpression       = "creator.be.expression";
    public const string CreatorBeExpressionTip    = "creator.be.expressionTip";
    /// <summary>
    /// Two mode keys, all and any. Each is a full const value, usable in switch case labels.
    /// </summary>
    public const string CreatorBeModeAll          = "creator.be.modeAll";
    public const string CreatorBeModeAny          = "creator.be.modeAny";
    public const string CreatorBeAddCondition     = "creator.be.addCondition";
    public const string CreatorBeAddConditionInner = "creator.be.addConditionInner";
    /// <summary>
    /// JSON-discarded has a title key and a text key, and the target-name messages are two keys,
    /// taken and empty.
    /// </summary>
    public const string CreatorBeJsonDiscardedTitle = "creator.be.jsonDiscardedTitle";
    public const string CreatorBeJsonDiscarded    = "creator.be.jsonDiscarded";
    public const string CreatorBeTargetNameTaken  = "creator.be.targetNameTaken";
    public const string CreatorBeTargetNameEmpty  = "creator.be.targetNameEmpty";
    /// <summary>
    /// This key sits among the creator.be. keys but its value starts with creator.edit..
    /// </summary>
    public const string CreatorEditTargetRename   = "creator.edit.targetRename";
    /// <summary>
    /// The add keys for step, target, value, keyword and field are separate keys alongside the
    /// generic CreatorBeAdd.
    /// </summary>
    public const string CreatorBeAddStep          = "creator.be.addStep";
    public const string CreatorBeAddTarget        = "creator.be.addTarget";
    public const string CreatorBeAddValue         = "creator.be.addValue";
    public const string CreatorBeAddKeyword       = "creator.be.addKeyword";
    public const string CreatorBeAddField         = "creator.be.addField";
    public const string CreatorBeAdd              = "creator.be.add";
    /// <summary>
    /// The selector keys distinguish a reference from a filter, each with a full key.
    /// </summary>
    public const string CreatorBeSelectorRef      = "creator.be.selectorRef";
    public const string CreatorBeSelectorFilter   = "creator.be.selectorFilter";
    /// <summary>
    /// Unknown, unknown-field and hidden-field are three distinct keys under creator.be..
    /// </summary>
    public const string CreatorBeUnknown          = "creator.be.unknown";
    public const string CreatorBeUnknownField     = "creator.be.unknownField";
    public const string CreatorBeHiddenField      = "creator.be.hiddenField";
    public const string CreatorBeRemove           = "creator.be.remove";
    public const string CreatorBeApply            = "creator.be.apply";
    /// <summary>
    /// JSON-invalid and JSON-not-object are two separate parse messages.
    /// </summary>
    public const string CreatorBeJsonInvalid      = "creator.be.jsonInvalid";
    public const string CreatorBeJsonNotObject    = "creator.be.jsonNotObject";
    /// <summary>
    /// The placeholder value and its tip follow the same Tip suffix convention as the expression
    /// keys.
    /// </summary>
    public const string CreatorBePlaceholderValue = "creator.be.placeholderValue";
    public const string CreatorBePlaceholderTip   = "creator.be.placeholderTip";
    public const string CreatorBeDefault          = "creator.be.default";
    public const string CreatorBeInvalidOption    = "creator.be.invalidOption";
    public const string CreatorBeEmpty            = "creator.be.empty";
    /// <summary>
    /// Move up, move down, duplicate and copy close the creator.be. group.
    /// </summary>
    public const string CreatorBeMoveUp           = "creator.be.moveUp";
    public const string CreatorBeMoveDown         = "creator.be.moveDown";
    public const string CreatorBeDuplicate        = "creator.be.duplicate";
    public const string CreatorBeCopy             = "creator.be.copy";
    /// <summary>
    /// Four creator.ref. keys, including directSuperior and soulOn in camelCase.
    /// </summary>
    public const string CreatorRefPlain           = "creator.ref.plain";
    public const string CreatorRefTarget          = "creator.ref.target";
    public const string CreatorRefSoulOn          = "creator.ref.soulOn";
    public const string CreatorRefDirectSuperior  = "creator.ref.directSuperior";

    /// <summary>
    /// The creator.edit. keys here share their group with the art, rules and keyword edit keys
    /// declared elsewhere in the class.
    /// </summary>
    public const string CreatorEditAdd          = "creator.edit.add";
    public const string CreatorEditRemove       = "creator.edit.remove";
    public const string CreatorEditMove         = "creator.edit.move";
    public const string CreatorEditDuplicate    = "creator.edit.duplicate";
    public const string CreatorEditKind         = "creator.edit.kind";
    public const string CreatorEditJson         = "creator.edit.json";
    public const string CreatorEditRaw          = "creator.edit.raw";
    /// <summary>
    /// Seven creator.item. keys name the kinds of items; they differ from the creator.be.add keys
    /// for the same words.
    /// </summary>
    public const string CreatorItemAction    = "creator.item.action";
    public const string CreatorItemTarget    = "creator.item.target";
    public const string CreatorItemCondition = "creator.item.condition";
    public const string CreatorItemValue     = "creator.item.value";
    public const string CreatorItemEffect    = "creator.item.effect";
    public const string CreatorItemKeyword   = "creator.item.keyword";
    public const string CreatorItemEntry     = "creator.item.entry";

    /// <summary>
    /// Four effects keys under creator.effects.; jsonTip pairs with json.
    /// </summary>
    public const string CreatorEffectsNew    = "creator.effects.new";
    public const string CreatorEffectsNone   = "creator.effects.none";
    public const string CreatorEffectsJson   = "creator.effects.json";
    public const string CreatorEffectsJsonTip = "creator.effects.jsonTip";

    /// <summary>
    /// Template keys nest one level deeper, under creator.effects.template., five in all, including
    /// empty.
    /// </summary>
    public const string CreatorEffectsTemplateActivatedTarget = "creator.effects.template.activatedTarget";
    public const string CreatorEffectsTemplateStaticAura      = "creator.effects.template.staticAura";
    public const string CreatorEffectsTemplateTimingTrigger   = "creator.effects.template.timingTrigger";
    public const string CreatorEffectsTemplateInstantTrigger  = "creator.effects.template.instantTrigger";
    public const string CreatorEffectsTemplateEmpty           = "creator.effects.template.empty";

    /// <summary>
    /// creator.field.key and creator.field.kind join the field labels declared earlier.
    /// </summary>
    public const string CreatorFieldKey  = "creator.field.key";
    public const string CreatorFieldKind = "creator.field.kind";

    /// <summary>
    /// These three static readonly stems end in a dot and take a suffix at runtime. For example,
    /// appending a to the second gives creator.kindHelp.a. None can be used where C# needs a
    /// constant.
    /// </summary>
    public static readonly string CreatorChoicePrefix   = "creator.choice.";
    public static readonly string CreatorKindHelpPrefix  = "creator.kindHelp.";
    public static readonly string CreatorFieldHelpPrefix = "creator.fieldHelp.";

    /// <summary>
    /// The creator.rules. keys cover suggestions and their states, while the three edit keys at the
    /// end use creator.edit..
    /// </summary>
    public const string CreatorRulesSuggestion       = "creator.rules.suggestion";
    public const string CreatorRulesNoSuggestion     = "creator.rules.noSuggestion";
    public const string CreatorRulesSuggestionFailed = "creator.rules.suggestionFailed";
    public const string CreatorRulesAccept           = "creator.rules.accept";
    public const string CreatorRulesAcceptTip        = "creator.rules.acceptTip";
    public const string CreatorRulesText             = "creator.rules.text";
    public const string CreatorRulesStateAccepted    = "creator.rules.stateAccepted";
    public const string CreatorRulesStateOwn         = "creator.rules.stateOwn";
    /// <summary>
    /// stale and staleAccept are separate keys, and markCurrent pairs with markCurrentTip under the
    /// Tip convention.
    /// </summary>
    public const string CreatorRulesStale            = "creator.rules.stale";
    public const string CreatorRulesStaleAccept      = "creator.rules.staleAccept";
    public const string CreatorRulesMarkCurrent      = "creator.rules.markCurrent";
    public const string CreatorRulesMarkCurrentTip   = "creator.rules.markCurrentTip";
    public const string CreatorRulesEmpty            = "creator.rules.empty";
    /// <summary>
    /// These three edit keys carry the rules actions into the creator.edit. group.
    /// </summary>
    public const string CreatorEditRulesAccept       = "creator.edit.rulesAccept";
    public const string CreatorEditRulesText         = "creator.edit.rulesText";
    public const string CreatorEditRulesMarkCurrent  = "creator.edit.rulesMarkCurrent";

    // -- The keyword workbench -------------------------------------------
    public const string CreatorKwNew          = "creator.kw.new";
    public const string CreatorKwRename       = "creator.kw.rename";
    public const string CreatorKwRenameTitle  = "creator.kw.renameTitle";
    public const string CreatorKwRenameHint   = "creator.kw.renameHint";
    public const string CreatorKwNewName      = "creator.kw.newName";
    public const string CreatorKwDelete       = "creator.kw.delete";
    public const string CreatorKwDeleteConfirm = "creator.kw.deleteConfirm";
    public const string CreatorKwListEmpty     = "creator.kw.listEmpty";
    public const string CreatorKwNone          = "creator.kw.none";
    public const string CreatorKwBroken        = "creator.kw.broken";

    /// <summary>
    /// Six section keys under creator.kw.section., apart from the creator.section. keys of the card
    /// editor.
    /// </summary>
    public const string CreatorKwSectionName     = "creator.kw.section.name";
    public const string CreatorKwSectionParams   = "creator.kw.section.params";
    public const string CreatorKwSectionReminder = "creator.kw.section.reminder";
    public const string CreatorKwSectionCardText = "creator.kw.section.cardText";
    public const string CreatorKwSectionEffects  = "creator.kw.section.effects";
    public const string CreatorKwSectionUsages   = "creator.kw.section.usages";

    /// <summary>
    /// Parameter keys use a param prefix in the last segment (paramType, paramDefault) rather than
    /// a deeper creator.kw.param. level.
    /// </summary>
    public const string CreatorKwNameLabel    = "creator.kw.nameLabel";
    public const string CreatorKwParamType    = "creator.kw.paramType";
    public const string CreatorKwParamDefault = "creator.kw.paramDefault";
    public const string CreatorKwParamRequired = "creator.kw.paramRequired";
    public const string CreatorKwParamAddDefault = "creator.kw.paramAddDefault";
    public const string CreatorKwParamRename   = "creator.kw.paramRename";
    public const string CreatorKwParamRemove   = "creator.kw.paramRemove";
    public const string CreatorKwParamAdd      = "creator.kw.paramAdd";
    public const string CreatorKwParamsNone    = "creator.kw.paramsNone";
    /// <summary>
    /// The parameter rename dialog has its own title and hint keys, distinct from the keyword
    /// rename ones.
    /// </summary>
    public const string CreatorKwParamRenameTitle = "creator.kw.paramRenameTitle";
    public const string CreatorKwParamRenameHint  = "creator.kw.paramRenameHint";
    public const string CreatorKwPlaceholders  = "creator.kw.placeholders";
    public const string CreatorKwPlaceholdersNone = "creator.kw.placeholdersNone";
    public const string CreatorKwCardTextHint  = "creator.kw.cardTextHint";
    public const string CreatorKwEffectsNone   = "creator.kw.effectsNone";
    public const string CreatorKwUsagesNone    = "creator.kw.usagesNone";
    /// <summary>
    /// Two usage keys, card and keyword, distinguish where a keyword is used.
    /// </summary>
    public const string CreatorKwUsageCard     = "creator.kw.usageCard";
    public const string CreatorKwUsageKeyword  = "creator.kw.usageKeyword";

    /// <summary>
    /// Placeholder menu keys and insert-parameter keys each pair with a Tip key.
    /// </summary>
    public const string CreatorKwPlaceholderMenu    = "creator.kw.placeholderMenu";
    public const string CreatorKwPlaceholderReplace = "creator.kw.placeholderReplace";
    public const string CreatorKwPlaceholderOther   = "creator.kw.placeholderOther";
    public const string CreatorKwPlaceholderTip     = "creator.kw.placeholderTip";
    public const string CreatorKwInsertParam        = "creator.kw.insertParam";
    public const string CreatorKwInsertParamTip     = "creator.kw.insertParamTip";
    public const string CreatorKwPreviewType        = "creator.kw.previewType";

    /// <summary>
    /// The keyword workbench's edit entries use creator.edit., like the other creator edit keys.
    /// There are eight of them, from kwNew to insertParam.
    /// </summary>
    public const string CreatorEditKwNew     = "creator.edit.kwNew";
    public const string CreatorEditKwRename  = "creator.edit.kwRename";
    public const string CreatorEditKwDelete  = "creator.edit.kwDelete";
    public const string CreatorEditParamAdd  = "creator.edit.paramAdd";
    public const string CreatorEditParamRename = "creator.edit.paramRename";
    public const string CreatorEditParamRemove = "creator.edit.paramRemove";
    public const string CreatorEditParamType   = "creator.edit.paramType";
    /// <summary>
    /// The last key in the class. New keys can go in any section, since the order of the fields
    /// does not affect their values.
    /// </summary>
    public const string CreatorEditInsertParam = "creator.edit.insertParam";
}
