using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenmeVan.Util.Ini
{
    /// <summary>
    /// Sections of key=value lines; a missing section or key reads as an empty value.
    /// </summary>
    public class IniFile : Dictionary<string, IniSection>
    {
        /// <summary>
        /// Reading an unknown section adds an empty one, so a plain read can grow what Save writes.
        /// </summary>
        public new IniSection this[string section]
        {
            get
            {
                IniSection found;
                if (!TryGetValue(section, out found))
                {
                    found = new IniSection();
                    Add(section, found);
                }
                return found;
            }
        }

        /// <summary>
        /// Unless append is set, what was held before is dropped first.
        /// </summary>
        public void Load(string path, bool append)
        {
            if (!append)
            {
                Clear();
            }

            // Lines before the first section header are not kept.
            IniSection section = null;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string text = line.Trim();
                // A header sets the section for the lines that follow. A name seen again merges
                // into the same section, and "[]" gives an empty name.
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = this[text.Substring(1, text.Length - 2)];
                }
                else if (section != null && text.Contains("=") && !text.StartsWith(";"))
                {
                    // Only the first '=' splits the line, so "a=b=c" gives key "a" and value
                    // "b=c". A repeated key keeps its last value.
                    int eq = text.IndexOf('=');
                    section[text.Substring(0, eq).Trim()] = text.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save(string path, FileMode mode)
        {
            // The file is written without a BOM. The mode goes straight to the FileStream: Create
            // truncates, while Append adds after what is already there.
            using (var writer = new StreamWriter(new FileStream(path, mode, FileAccess.Write), new UTF8Encoding(false)))
            {
                foreach (KeyValuePair<string, IniSection> section in this)
                {
                    writer.WriteLine("[{0}]", section.Key);
                    foreach (KeyValuePair<string, IniValue> value in section.Value)
                    {
                        writer.WriteLine("{0}={1}", value.Key, value.Value);
                    }
                }
            }
        }
    }

    public class IniSection : Dictionary<string, IniValue>
    {
        public new IniValue this[string key]
        {
            get
            {
                IniValue value;
                // A missing key answers an empty value without adding it, unlike the section
                // indexer.
                return TryGetValue(key, out value) ? value : new IniValue("");
            }
            set
            {
                // Setting a key replaces or adds it.
                base[key] = value;
            }
        }
    }

    public struct IniValue
    {
        private readonly string value;

        public IniValue(string value)
        {
            this.value = value ?? "";
        }

        public static implicit operator IniValue(string value)
        {
            return new IniValue(value);
        }

        public static implicit operator IniValue(bool value)
        {
            // These are the spellings that ToBool reads back.
            return new IniValue(value ? "true" : "false");
        }

        public static implicit operator IniValue(long value)
        {
            return new IniValue(value.ToString());
        }

        public override string ToString()
        {
            // A default IniValue never went through the constructor, so value can still be null
            // here.
            return value ?? "";
        }

        public bool ToBool(bool valueIfInvalid = false)
        {
            bool result;
            return bool.TryParse(ToString(), out result) ? result : valueIfInvalid;
        }

        public long ToInt(long valueIfInvalid = 0)
        {
            long result;
            // Anything that is not a whole number, including an empty value, answers
            // valueIfInvalid; "12" gives 12, while "1.5" gives the default.
            return long.TryParse(ToString(), out result) ? result : valueIfInvalid;
        }
    }
}
