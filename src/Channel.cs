using System;

namespace UCRecorder
{
    /// <summary>
    /// One recorder channel, named by its group and its index in that group. Two channels with the
    /// same group and index are equal.
    /// </summary>
    public class Channel
    {
        private string group;
        private int index;

        public Channel(string group, int index)
        {
            this.group = group;
            this.index = index;
        }

        public string Group
        {
            get { return group; }
        }

        public int Index
        {
            get { return index; }
        }

        public override bool Equals(object obj)
        {
            Channel other = obj as Channel;
            if ((object)other == null)
                return false;
            return this.group == other.group && this.index == other.index;
        }

        public override int GetHashCode()
        {
            return (group == null ? 0 : group.GetHashCode()) ^ index;
        }

        public static bool operator ==(Channel a, Channel b)
        {
            if ((object)a == null)
                return (object)b == null;
            return a.Equals(b);
        }

        public static bool operator !=(Channel a, Channel b)
        {
            return !(a == b);
        }

        /// <summary>
        /// "group.index", e.g. "0.3".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}.{1}", group, index);
        }
    }
}
