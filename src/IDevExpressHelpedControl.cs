namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>
    /// Decides where the DevExpress WebControls initiation should be carried out.
    /// </summary>
    public interface IDevExpressHelpedControl
    {
        /// <summary>
        /// Called to set up DevExpress controls before rendering.
        /// </summary>
        void PrepareDevExpressControlsForRendering();
    }
}
