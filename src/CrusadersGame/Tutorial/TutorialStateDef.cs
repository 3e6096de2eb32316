/*
 * Builds one tutorial step from a data dictionary. ReadData overwrites a field only when its key
 * is present, so every other field keeps its default. Condition, action, UI and arrow-target
 * strings are split into a name and parameters. Dialog positions are kept as a mode or a pixel
 * count and resolved against the screen later. Blockers and arrow direction are parsed into enums,
 * ignoring case. AllDataLoaded then sets Index from the def's place in the data set's list, so it
 * must run only after that list holds every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Tutorial
{
    /// <summary>
    /// One step of the tutorial (see TutorialController): when it starts and is done, the
    /// options it switches, the dialog, arrow, blockers and UI it shows, and the actions it runs.
    /// Conditions, actions and UI names are written "name,param,param".
    /// </summary>
    public class TutorialStateDef : DataDef
    {
        public enum Direction
        {
            Up,
            Right,
            Down,
            Left
        }

        public enum BlockerMode
        {
            Top,
            Bottom,
            Right,
            Formation,
            All
        }

        /// <summary>
        /// A condition, action or UI name with its parameters, from "name,param,param".
        /// </summary>
        public struct NameAndParams
        {
            public string Name;
            public string[] Params;

            public NameAndParams(string text)
            {
                // Splits on every comma with no trimming: "name,a,b" gives Name "name" and Params
                // ["a","b"], while "name, a" gives the parameter " a" with its leading space. A
                // string with no comma gives Params as an empty array.
                string[] parts = text.Split(',');
                Name = parts[0];
                Params = parts.Skip(1).ToArray();
            }
        }

        /// <summary>
        /// Where the dialog goes along one axis: "min" or "max" (the edges allowed), "center", or
        /// a number of pixels, kept between the edges.
        /// </summary>
        public class DialogPosition
        {
            private string mode;
            private float pixels;

            public DialogPosition(string position)
            {
                float value;
                // The invariant culture makes "12.5" parse the same on every machine locale. Any
                // text that is not a number, such as "center", is kept as the mode string itself.
                if (float.TryParse(position, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    mode = "pixels";
                    pixels = value;
                }
                else
                {
                    mode = position;
                }
            }

            /// <summary>
            /// Resolves the position once the dialog's size and allowed edges are known. "min" and
            /// "max" return the edges unclamped. Pixels and the centred position are clamped so
            /// that min wins if min is greater than max. Example: screenSize 800, size 200, min 10
            /// and max 500 centre to 300; pixels of 600 clamp to 500.
            /// </summary>
            public T GetPosition<T>(float screenSize, float min, float max, float size)
            {
                float position;
                switch (mode)
                {
                    case "min":
                        position = min;
                        break;
                    case "max":
                        position = max;
                        break;
                    case "pixels":
                        position = Math.Max(min, Math.Min(max, pixels));
                        break;
                    // Covers "center" and also any unrecognised word, including a null mode.
                    default:
                        position = Math.Max(min, Math.Min(max, (screenSize - size) / 2));
                        break;
                }
                // When T is int, Convert rounds to the nearest whole number with halves going to
                // even, so 12.5 becomes 12 and 13.5 becomes 14. A T that a float cannot be
                // converted to throws.
                return (T)Convert.ChangeType(position, typeof(T));
            }
        }

        /// <summary>
        /// A formation arrow from one slot to another.
        /// </summary>
        public struct FormationArrow
        {
            public int From;
            public int To;
        }

        /// <summary>
        /// Position in the tutorial; the next state is the one at Index + 1. Set in AllDataLoaded.
        /// </summary>
        public int Index;
        public string Name = string.Empty;

        /// <summary>
        /// These lists start empty, so a step whose data omits a key has nothing to check or run
        /// for it.
        /// </summary>
        public List<NameAndParams> StartConditions = new List<NameAndParams>();
        public List<NameAndParams> DoneConditions = new List<NameAndParams>();
        public List<NameAndParams> SkipConditions = new List<NameAndParams>();
        public List<NameAndParams> Actions = new List<NameAndParams>();
        public List<NameAndParams> AllowedUI = new List<NameAndParams>();
        public List<string> AddOptions = new List<string>();
        public List<string> RemoveOptions = new List<string>();

        /// <summary>
        /// The dialog's text, or null for a step without a dialog.
        /// </summary>
        public string DialogText;
        /// <summary>
        /// Both axes default to centring when the data gives no position.
        /// </summary>
        public DialogPosition DialogX = new DialogPosition("center");
        public DialogPosition DialogY = new DialogPosition("center");
        /// <summary>
        /// These stay null unless the data sets a size.
        /// </summary>
        public int? DialogSizeX;
        public int? DialogSizeY;
        public bool PopWizard;
        public bool ShowCloseButton;
        public float? CloseButtonWaitTimer;
        public bool PauseGame;

        public List<BlockerMode> Blockers = new List<BlockerMode>();
        /// <summary>
        /// Stays null when the step has no arrow.
        /// </summary>
        public NameAndParams? ArrowTarget;
        public Direction ArrowDirection = Direction.Down;
        public bool TargetIsCircled;
        public List<FormationArrow> FormationArrows = new List<FormationArrow>();

        /// <summary>
        /// Sent as the tutorial step event when the step is done, or null.
        /// </summary>
        public Dictionary<string, object> Analytics;

        /// <summary>
        /// Leaves every field at its default; this constructor reads no data.
        /// </summary>
        public TutorialStateDef() : base(null) { }

        public TutorialStateDef(Dictionary<string, object> data) : base(null)
        {
            // With null data, the defaults stand.
            if (data != null)
                ReadData(data);
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Every field follows the same pattern: it is set only if its key exists. Reading onto
            // an already filled def therefore keeps earlier values for keys that are absent.
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");
            if (data.ContainsKey("name"))
                Name = SafeRead.GetString(data, "name");

            if (data.ContainsKey("start_conditions"))
                StartConditions = ReadNames(data, "start_conditions");
            if (data.ContainsKey("done_conditions"))
                DoneConditions = ReadNames(data, "done_conditions");
            if (data.ContainsKey("skip_conditions"))
                SkipConditions = ReadNames(data, "skip_conditions");
            if (data.ContainsKey("actions"))
                Actions = ReadNames(data, "actions");
            if (data.ContainsKey("allowed_ui"))
                AllowedUI = ReadNames(data, "allowed_ui");
            if (data.ContainsKey("add_options"))
                AddOptions = SafeRead.ListString(data, "add_options");
            if (data.ContainsKey("remove_options"))
                RemoveOptions = SafeRead.ListString(data, "remove_options");

            if (data.ContainsKey("dialog_text"))
                DialogText = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "dialog_text"));
            if (data.ContainsKey("dialog_x"))
                DialogX = new DialogPosition(SafeRead.GetString(data, "dialog_x"));
            if (data.ContainsKey("dialog_y"))
                DialogY = new DialogPosition(SafeRead.GetString(data, "dialog_y"));
            if (data.ContainsKey("dialog_width"))
                DialogSizeX = SafeRead.Int(data, "dialog_width");
            if (data.ContainsKey("dialog_height"))
                DialogSizeY = SafeRead.Int(data, "dialog_height");
            if (data.ContainsKey("pop_wizard"))
                PopWizard = SafeRead.Bool(data, "pop_wizard");
            if (data.ContainsKey("show_close_button"))
                ShowCloseButton = SafeRead.Bool(data, "show_close_button");
            // The number is read as a double and narrowed to float.
            if (data.ContainsKey("close_button_wait"))
                CloseButtonWaitTimer = (float)SafeRead.Double(data, "close_button_wait");
            if (data.ContainsKey("pause_game"))
                PauseGame = SafeRead.Bool(data, "pause_game");

            if (data.ContainsKey("blockers"))
            {
                // A fresh list replaces the old one rather than adding to it.
                Blockers = new List<BlockerMode>();
                foreach (string blocker in SafeRead.ListString(data, "blockers"))
                {
                    // Names match the enum without regard to case ("top" gives Top). A name that
                    // is not in the enum throws and stops the rest of the read.
                    Blockers.Add((BlockerMode)Enum.Parse(typeof(BlockerMode), blocker, true));
                }
            }
            if (data.ContainsKey("arrow_target"))
                ArrowTarget = new NameAndParams(SafeRead.GetString(data, "arrow_target"));
            if (data.ContainsKey("arrow_direction"))
                ArrowDirection = (Direction)Enum.Parse(typeof(Direction), SafeRead.GetString(data, "arrow_direction"), true);
            if (data.ContainsKey("target_is_circled"))
                TargetIsCircled = SafeRead.Bool(data, "target_is_circled");
            if (data.ContainsKey("formation_arrows"))
            {
                FormationArrows = new List<FormationArrow>();
                // Each entry is a dictionary holding a "from" slot and a "to" slot.
                foreach (Dictionary<string, object> arrow in SafeRead.ListDictStrObj(data, "formation_arrows"))
                {
                    FormationArrows.Add(new FormationArrow { From = SafeRead.Int(arrow, "from"), To = SafeRead.Int(arrow, "to") });
                }
            }

            if (data.ContainsKey("analytics"))
                Analytics = SafeRead.DictStrObj(data, "analytics");
        }

        public override void AllDataLoaded()
        {
            // Uses this def's position in the loaded list. If the def is not found, Index becomes
            // -1, and Index + 1 would then point at the first state.
            Index = CrusadersGameDataSet.Instance.TutorialStateDefines.IndexOf(this);
        }

        private static List<NameAndParams> ReadNames(Dictionary<string, object> data, string key)
        {
            // Each string in the list becomes one NameAndParams, split as in its constructor.
            return SafeRead.ListString(data, key).Select(text => new NameAndParams(text)).ToList();
        }
    }
}
