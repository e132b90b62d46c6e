using System.Windows.Forms;

namespace LANRITOR
{
    #region Delegates
    /// <summary>
    /// Lock or unlock the tracking box
    /// </summary>
    public delegate void LockTrackRegion(bool lockit);
    #endregion
}
