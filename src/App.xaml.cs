/*
 * Lets only one copy of the app per process name run: startup takes a named mutex and opens the
 * main window only if it gets it without waiting.
 */
using System;
using System.Windows;

namespace ZenmeVan
{
    public partial class App : Application
    {
        System.Threading.Mutex _mutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {

            // 현재 실행 중인 프로세스 이름을 가져옵니다.
            string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

            bool createdNew = false;
            // Named after the process, so copies with the same executable name share it; the first
            // copy owns it from here.
            _mutex = new System.Threading.Mutex(true, processName, out createdNew);

            try
            {
                _mutex = new System.Threading.Mutex(false, processName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Current.Shutdown();
            }

            // A zero timeout returns at once: the owning thread passes, while a later copy fails
            // because another process holds the mutex.
            if (!_mutex.WaitOne(0, false))
            {
                MessageBox.Show("이미 실행중 입니다.\n화면 오른쪽 하단에 숨겨진 아이콘 표시를 확인해 주세요.", "ObmeVio");
                Current.Shutdown();
                return;
            }

            MainWindow dlg = new MainWindow();
            dlg.Show();




        }
    }
}
