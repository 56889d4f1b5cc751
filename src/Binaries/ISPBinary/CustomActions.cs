/*
 * Exposes three Windows Installer custom action entry points that each bind the installer session
 * to IspHelper and then run one helper step. The session must be bound first because IspHelper
 * keeps it in a static field that every later step uses for logging and property lookups. Each
 * entry point logs any exception and returns Failure instead of letting it escape.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace torneTec.PatchCreator.ISPBinary
{
    /// <summary>
    /// this class is used to call custom actions
    /// </summary>
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult CustomActionInfo(Session session)
        {
            try
            {
                IspHelper.SetSession(session);

                IspHelper.SaveCustomActionInfo();

                return ActionResult.Success;
            }
            catch (System.Exception ex)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + ex.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult CleanUp(Session session)
        {
            try
            {
                IspHelper.SetSession(session);

                IspHelper.DeleteObsoleteProductExtensions();

                IspHelper.DeleteCustomActionInfo();

                // Validation runs only after both cleanup steps have succeeded, and its result
                // becomes the result of CleanUp. It binds the same session again before
                // validating.
                return Validate(session);
            }
            catch (System.Exception ex)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + ex.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult Validate(Session session)
        {
            try
            {
                IspHelper.SetSession(session);

                IspHelper.Validate();

                return ActionResult.Success;
            }
            catch (System.Exception ex)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + ex.Message);
                return ActionResult.Failure;
            }
        }
    }
}
