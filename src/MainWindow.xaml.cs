/*
 * Runs the update check while the window is shown, keeps the window up for at least three seconds,
 * then starts the main executable unless the update reported a failed file copy, and always shuts
 * the application down afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace UpdaterApp
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Exceptions from the update are caught here, so none escape this async void event
        /// handler.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 3秒以上 && アップデート処理
            var delayTask = Task.Delay(3000);
            var updateTask = UpdaterLogic.UpdateAsync();
            bool canLaunch = true;
            try
            {
                // WhenAll finishes only after both tasks do, so the window stays up for at least
                // three seconds. If the update throws, canLaunch stays true and the existing files
                // are launched.
                await Task.WhenAll(updateTask, delayTask);
                // The task has already completed here, so this await only reads its result.
                canLaunch = await updateTask;
            }
            catch (Exception ex)
            {
                // 通信エラーなどで更新できなかったときは、今のファイルのまま本体を起動する
                UpdaterLogic.ShowOnUI($"アップデート中にエラーが発生しました。\n{ex.GetType().Name}: {ex.Message}", "アップデートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // アップデート完了後に必ず本体を起動（プロセスチェック無しで即起動）。ファイルのコピーに失敗したときは起動しない
            if (canLaunch)
                UpdaterLogic.LaunchMainExe();
            Application.Current.Shutdown();
        }
    }
}
