/*
 * Entry point that sets up Windows Forms rendering and global exception handlers, then joins the
 * command-line arguments into one folder path and passes it to the uninstall form. The form's
 * constructor does all of the uninstall work, so an exception it throws is caught here rather than
 * inside the message loop. Each exception handler builds a detailed text with the time, exception
 * type, message and stack, and shows the user an error box with the exception message.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileManager_UnInstallDelete
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string errMsg;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                #region 启动全局异常捕获
                // Sends UI-thread exceptions to ThreadException instead of the default dialog;
                // this must be called before any window is created, or it throws.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                //处理UI线程异常
                Application.ThreadException += Application_ThreadException;

                //处理非UI线程异常
                System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                #endregion

                // With no arguments the path stays empty, and the form then skips its fallback
                // folder deletes.
                string applicationFolderPath = string.Empty;
                // A path split at spaces, e.g. "C:\My" and "App", is joined again with one space
                // after each argument; the trailing space is trimmed below.
                foreach (string st in args)
                {
                    applicationFolderPath += st + " ";
                }
                applicationFolderPath = applicationFolderPath.TrimEnd();
                Application.Run(new FilemanagerDeleteApp(applicationFolderPath));
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown while constructing the form, such as a failed fallback
                // folder delete, as well as setup failures.
                errMsg = "出现应用程序未处理的异常：" + System.DateTime.Now.ToString() + "\r\n";
                if (ex != null)
                {
                    errMsg += string.Format("异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
                }
                else
                {
                    errMsg = string.Format("应用程序线程错误:{0}", ex);
                }
                MessageBox.Show("发生致命错误，请及时联系管理员!" + ex.Message, "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        #region 捕获全局异常
        /// <summary>
        /// UI线程
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Runs on the UI thread for exceptions that escape a Windows Forms event, because
            // CatchException mode was set in Main.
            string errMsg = "出现应用程序未处理的异常：" + System.DateTime.Now.ToString() + "\r\n";
            System.Exception ex = e.Exception;
            if (ex != null)
            {
                errMsg += string.Format("异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
            }
            else
            {
                errMsg = string.Format("应用程序线程错误:{0}", e);
            }

            MessageBox.Show("发生致命错误，请及时联系管理员！" + e.Exception.Message, "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// 非UI线程
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The "as" cast yields null when the thrown object is not an Exception, which selects
            // the else branch text.
            System.Exception ex = e.ExceptionObject as System.Exception;
            string errMsg = "出现应用程序未处理的异常：" + System.DateTime.Now.ToString() + "\r\n";
            if (ex != null)
            {
                errMsg += string.Format("Application UnhandledException:{0};\n\r堆栈信息:{1}", ex.Message, ex.StackTrace);
            }
            else
            {
                errMsg = string.Format("Application UnhandledError:{0}", e);
            }

            MessageBox.Show("发生致命错误，请停止当前操作并及时联系管理员！" + ex.Message, "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion
    }
}
