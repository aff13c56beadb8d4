namespace TELTATRO.XmlFormatKit
{
    /// <summary>Helpers for project variable names.</summary>
    public static partial class VariableFormatter
    {
        /// <summary>Splits "Group.Name" at its first dot; a name without a dot has the group "".</summary>
        public static void SplitLongVariable(string longName, out string group, out string variableName)
        {
            longName = longName ?? "";
            int dot = longName.IndexOf('.');
            group = dot < 0 ? "" : longName.Substring(0, dot);
            variableName = dot < 0 ? longName : longName.Substring(dot + 1);
        }
    }
}
