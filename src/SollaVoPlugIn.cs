using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using IxsaLin.ValdedorSDK;
using Rhino.DocObjects;
using Rhino.Display;

namespace IxsaLin
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class SollaVoPlugIn : PlugIn
    {
        private SollaVo thePlugin;
        public SollaVoPlugIn()
        {
        }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {

            // The SollaVo instance is created and started before base.OnLoad, so it is already
            // running when the load result goes back to Rhino.
            thePlugin = new SollaVo();
            thePlugin.StartPlugin();

            return base.OnLoad(ref errorMessage);
        }

        protected override void OnShutdown()
        {
            // Disposes the instance made in OnLoad, and does so before the base shutdown runs.
            thePlugin.Dispose();

            base.OnShutdown();
        }

        public override Rhino.PlugIns.PlugInLoadTime LoadTime
        {
            get
            {
                // Load the plugin now since it connects to subsystems that do not reset
                return Rhino.PlugIns.PlugInLoadTime.AtStartup;
            }
        }
    }
}
