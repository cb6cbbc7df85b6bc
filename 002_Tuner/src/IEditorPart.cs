namespace Tuner
{
    /// <summary>
    /// One tab of the profile editors. All parts of an editor share one EditorModel.
    /// </summary>
    public interface IEditorPart
    {
        EditorModel Model { get; set; }
    }
}
