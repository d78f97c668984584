/*
 * Defines three kinds of panel change: Preview, Commit and Layout.
 */
namespace FAF_display
{
    public enum PanelChangeKind
    {
        Preview,
        Commit,
        Layout
    }
}
