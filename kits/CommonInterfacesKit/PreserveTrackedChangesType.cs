namespace TELTATRO.CommonInterfacesKit
{
    /// <summary>Whether a target keeps the topics' tracked changes as Word revisions and comments.</summary>
    public enum PreserveTrackedChangesType
    {
        No,
        Yes
    }
}
