/*
 * One field of an experiment's setup sheet (experiment name, user, slide, save folder, ...). The
 * known fields form a fixed catalogue keyed by code name; casting a code name to
 * ExperimentSetupEntry returns its catalogue entry, so entries compare and hash by code name and
 * serve as dictionary keys. Each entry says how it is shown (Group, Name, Description, InputHint,
 * Visibility), whether it may be edited (Editability), whether its values go into the edit history
 * (SaveHistory) and which values it accepts (Validate). ExperimentSetupEntryExtensions fills a
 * setup dictionary with every catalogue entry and writes it to and reads it from the archive's
 * ExperimentSetups.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WeltaDor
{
    public sealed class ExperimentSetupEntry : IEquatable<ExperimentSetupEntry>
    {
        public enum EditabilityType
        {
            Editable,
            /// <summary>
            /// Filled by the program for this experiment only; editable while no data is analyzed.
            /// </summary>
            ReadOnlyNonPersistence,
            /// <summary>
            /// A setting that is kept across experiments; editable while no data is analyzed.
            /// </summary>
            ReadOnlyPersistence,
            /// <summary>
            /// Skipped by the setup validation.
            /// </summary>
            IGNORE
        }

        /// <summary>
        /// Ordered from the fewest shown entries to the most: an entry is shown under a chosen
        /// level when its own level is not above it.
        /// </summary>
        public enum VisibilityType
        {
            Essential,
            Normal,
            Advanced,
            All
        }

        public string CodeName { get; }
        public string Name { get; }
        public string Description { get; }
        public string Group { get; }
        public string InputHint { get; }
        public EditabilityType Editability { get; }
        public VisibilityType Visibility { get; }
        public bool SaveHistory { get; }

        private readonly Func<string, bool> validator;

        private ExperimentSetupEntry(string codeName, string name, string group, string description, string inputHint,
            EditabilityType editability, VisibilityType visibility, bool saveHistory, Func<string, bool> validator)
        {
            CodeName = codeName;
            Name = name;
            Group = group;
            Description = description;
            InputHint = inputHint;
            Editability = editability;
            Visibility = visibility;
            SaveHistory = saveHistory;
            this.validator = validator;
        }

        /// <summary>
        /// True when the value is acceptable for this entry; a null value counts as missing.
        /// </summary>
        public bool Validate(string value)
        {
            return validator(value);
        }

        private static bool NotEmpty(string value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// The value becomes part of a folder name, so it must not hold characters a file name
        /// cannot.
        /// </summary>
        private static bool FolderNamePart(string value) => NotEmpty(value) && value.IndexOfAny(InvalidFolderNameChars) < 0;

        private static readonly char[] InvalidFolderNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        private static bool IsDate(string value) => DateTime.TryParse(value, out _);

        private static bool EmptyOrDate(string value) => string.IsNullOrEmpty(value) || IsDate(value);

        /// <summary>
        /// The save path is built by appending the user folder directly to this value, so it has
        /// to end with a directory separator.
        /// </summary>
        private static bool IsDirectory(string value) => NotEmpty(value) && (value.EndsWith("\\") || value.EndsWith("/"));

        private static bool Any(string value) => true;

        private static readonly ExperimentSetupEntry[] catalogue =
        {
            new("ExperimentName", "Experiment Name", "General", "Name of the experiment; it ends the name of the save folder.", "Text without \\ / : * ? \" < > |",
                EditabilityType.Editable, VisibilityType.Essential, true, FolderNamePart),
            new("ExperimentDatetime", "Experiment Date Time", "General", "Time the experiment was set up.", "Date and time",
                EditabilityType.ReadOnlyNonPersistence, VisibilityType.Normal, false, IsDate),
            new("Username", "User Name", "General", "Operator of the experiment; names the user folder.", "Text without \\ / : * ? \" < > |",
                EditabilityType.Editable, VisibilityType.Essential, true, FolderNamePart),
            new("InteractionType", "Interaction Type", "General", "Kind of interaction studied, as written in the report.", "Text",
                EditabilityType.Editable, VisibilityType.Normal, true, Any),
            new("SlideType", "Sensor Slide Type", "Sensor Slide", "Type of the sensor slide.", "Text",
                EditabilityType.Editable, VisibilityType.Normal, true, Any),
            new("SlideID", "Sensor Slide ID", "Sensor Slide", "Identifier of the sensor slide.", "Text",
                EditabilityType.Editable, VisibilityType.Normal, false, Any),
            new("SlideManufactureDatetime", "Sensor Slide Preparation Date", "Sensor Slide", "Date the sensor slide was prepared.", "Date, or empty",
                EditabilityType.Editable, VisibilityType.Normal, true, EmptyOrDate),
            new("MasterDataDirectory", "Master Data Directory", "Storage", "Folder under which every user's data is saved.", "Folder path ending with a separator",
                EditabilityType.ReadOnlyPersistence, VisibilityType.Advanced, true, IsDirectory),
            new("SavePath", "Save Path", "Storage", "Folder of this experiment's data, made from the master folder, user, date and experiment name.", "Folder path",
                EditabilityType.ReadOnlyNonPersistence, VisibilityType.Advanced, false, NotEmpty),
        };

        private static readonly Dictionary<string, ExperimentSetupEntry> byCodeName = catalogue.ToDictionary(s => s.CodeName);

        /// <summary>
        /// Every entry of the catalogue, in catalogue order.
        /// </summary>
        internal static IReadOnlyList<ExperimentSetupEntry> All => catalogue;

        /// <summary>
        /// Names of the visibility levels from the fewest shown entries to the most.
        /// </summary>
        public static IReadOnlyList<string> VisibilitySortedNames { get; } = Enum.GetNames(typeof(VisibilityType));

        /// <summary>
        /// The catalogue entry with this code name. A code name the catalogue does not know (for
        /// example one stored by another program version) gets an entry of its own that accepts
        /// any value, so its stored value is kept.
        /// </summary>
        public static explicit operator ExperimentSetupEntry(string codeName)
        {
            if (byCodeName.TryGetValue(codeName, out var entry))
                return entry;
            return new ExperimentSetupEntry(codeName, codeName, "Other", "", "",
                EditabilityType.ReadOnlyNonPersistence, VisibilityType.All, false, Any);
        }

        public bool Equals(ExperimentSetupEntry other) => other is not null && string.Equals(CodeName, other.CodeName, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ExperimentSetupEntry);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(CodeName);
    }

    public static class ExperimentSetupEntryExtensions
    {
        /// <summary>
        /// True when an entry of level <paramref name="entryLevel"/> is shown while
        /// <paramref name="shownLevel"/> is chosen.
        /// </summary>
        public static bool IsVisibleUnder(this ExperimentSetupEntry.VisibilityType entryLevel, ExperimentSetupEntry.VisibilityType shownLevel)
        {
            return entryLevel <= shownLevel;
        }

        /// <summary>
        /// Adds every catalogue entry that the dictionary lacks, with a null value; existing
        /// values stay.
        /// </summary>
        public static void Initialize(IDictionary<ExperimentSetupEntry, string> setups)
        {
            foreach (var entry in ExperimentSetupEntry.All)
            {
                if (!setups.ContainsKey(entry))
                    setups.Add(entry, null);
            }
        }

        /// <summary>
        /// Writes the entries as XML: one Entry element per entry with its code name, holding the
        /// value as text. Entries without a value are written without text and a Null attribute,
        /// so reading them back gives null again. The stream is left open.
        /// </summary>
        public static void SerializeTo(IDictionary<ExperimentSetupEntry, string> setups, Stream stream)
        {
            var root = new XElement("ExperimentSetups",
                setups.Select(kvp => kvp.Value == null
                    ? new XElement("Entry", new XAttribute("CodeName", kvp.Key.CodeName), new XAttribute("Null", true))
                    : new XElement("Entry", new XAttribute("CodeName", kvp.Key.CodeName), kvp.Value)));
            new XDocument(root).Save(stream);
        }

        /// <summary>
        /// Reads what SerializeTo wrote and sets each stored value on the dictionary, over any
        /// value it holds; entries not in the stream keep theirs.
        /// </summary>
        public static void SerializeFrom(IDictionary<ExperimentSetupEntry, string> setups, Stream stream)
        {
            var document = XDocument.Load(stream);
            foreach (var element in document.Root.Elements("Entry"))
            {
                var codeName = (string)element.Attribute("CodeName");
                if (codeName == null)
                    continue;
                var isNull = (bool?)element.Attribute("Null") ?? false;
                setups[(ExperimentSetupEntry)codeName] = isNull ? null : element.Value;
            }
        }
    }
}
