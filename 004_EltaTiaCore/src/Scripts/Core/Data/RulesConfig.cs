/*
 * Holds rule constants whose defaults come from property initializers, so Default and a JSON
 * document missing some keys both get those values. ToJson and FromJson go through Newtonsoft and
 * write enums as names. FromJson does no checking of its own, so callers must call Validate, which
 * lists every violated constraint as a message; an empty list means the settings are usable.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// ルール設定「仕様規定の定数」（共通契約 v0.2 §11.6 Data/Rules）。
    /// sorting/tie-break はここへ露出しない（契約 v0.2 で撤回済み）。
    /// プレイヤー別初期ドロー・sec2.3(10枚引→6枚選択)・AnySoul の Role shim 無視・
    /// ペナルティ増分5のバリアントを扱う。
    /// </summary>
    public sealed class RulesConfig
    {
        // --- 簡易ゲーム前半の設定バリアント（manual §2.4）---
        public SetupVariant Setup { get; set; } // manual §2.4
        public LineRule Lines { get; set; }

        /// <summary>Escalation の規則。</summary>
        public EscalationRule Escalation { get; set; }

        /// <summary>Escalation のスロット定義。</summary>
        public EscalationSlotRule EscalationSlots { get; set; }

        // --- 勝利負荷進行（manual §2.2）---
        public StackBuildRule StackBuild { get; set; }

        /// <summary>
        /// The deck size range and copy limit are only checked against each other in Validate.
        /// </summary>
        public int MinDeckSize { get; set; } = 50;
        public int MaxDeckSize { get; set; } = 80;
        public int MaxCopiesPerCard { get; set; } = 3;

        /// <summary>
        /// Player A draws 10 and player B draws 9 by default.
        /// </summary>
        public int InitialDrawPlayerA { get; set; } = 10;   // プレイヤー別
        public int InitialDrawPlayerB { get; set; } = 9;

        /// <summary>
        /// By default 10 cards are drawn and 6 are kept; Validate requires the keep count to lie
        /// within 0 to the draw count.
        /// </summary>
        public int Section2_3DrawCount { get; set; } = 10;   // sec2.3
        public int Section2_3KeepCount { get; set; } = 6;

        public int SetupRecruitsPlayerA { get; set; } = 4;   // 初期配備
        public int SetupRecruitsPlayerB { get; set; } = 3;

        public int DeckedOutTurnsUntilLoss { get; set; } = 3;
        public int DamageStep { get; set; } = 5; // Deck切れペナルティ増分5
        public int AttacksPerCombat { get; set; } = 1;
        public bool AnySoulIgnoresFrontLine { get; set; } = true;  // manual

        public int LoopThreshold { get; set; } = 50;
        public int MaxEventsPerCommand { get; set; } = 10000;
        public bool ComputeStateHash { get; set; } = true;
        public bool CheckInvariants { get; set; } = true;

        /// <summary>
        /// A new instance is built on every access, so changing the returned object never affects
        /// later Default reads.
        /// </summary>
        public static RulesConfig Default => new RulesConfig();

        /// <summary>
        /// Any reference-typed properties stay shared between the original and the copy.
        /// </summary>
        public RulesConfig Clone() => (RulesConfig)MemberwiseClone(); // シャロー

        /// <summary>ルール設定を JSON へ（契約 §11.6/§11.7）。enum は文字列。</summary>
        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented, new StringEnumConverter());

        /// <summary>文書ローダ（契約 §11.6/§11.7）。
        /// 不正な設定の組合せは Validate() で列挙する（契約 §14.2）。</summary>
        public static RulesConfig FromJson(string json)
            => JsonConvert.DeserializeObject<RulesConfig>(json, new StringEnumConverter());

        /// <summary>不正な設定を列挙する（空＝有効）。</summary>
        public IReadOnlyList<string> Validate()
        {
            // The checks are independent, so one configuration can yield several messages.
            var e = new List<string>();
            if (MinDeckSize < 1) e.Add("MinDeckSize must be >= 1.");
            // A MinDeckSize of 0 fails the check above, while this check only compares the two
            // sizes; Min 60 with Max 50 fails here.
            if (MaxDeckSize < MinDeckSize) e.Add("MaxDeckSize must be >= MinDeckSize.");
            if (MaxCopiesPerCard < 1) e.Add("MaxCopiesPerCard must be >= 1.");
            if (InitialDrawPlayerA < 0) e.Add("InitialDrawPlayerA must be >= 0.");
            if (InitialDrawPlayerB < 0) e.Add("InitialDrawPlayerB must be >= 0.");
            if (Section2_3DrawCount < 0) e.Add("Section2_3DrawCount must be >= 0.");
            // Draw 10 with keep 6 passes, and keep 11 fails. A negative draw count also fails this
            // check for any non-negative keep.
            if (Section2_3KeepCount < 0 || Section2_3KeepCount > Section2_3DrawCount) e.Add("Section2_3KeepCount must be within 0..Section2_3DrawCount.");
            if (SetupRecruitsPlayerA < 0 || SetupRecruitsPlayerB < 0) e.Add("Setup recruit counts must be >= 0.");
            if (DeckedOutTurnsUntilLoss < 1) e.Add("DeckedOutTurnsUntilLoss must be >= 1.");
            if (DamageStep < 1) e.Add("DamageStep must be >= 1.");
            if (AttacksPerCombat < 1) e.Add("AttacksPerCombat must be >= 1.");
            // The floor here is 100, not 1 as for the other limits.
            if (MaxEventsPerCommand < 100) e.Add("MaxEventsPerCommand must be >= 100.");
            if (LoopThreshold < 1) e.Add("LoopThreshold must be >= 1.");
            return e;
        }
    }
}
