using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Compression;

namespace UpdaterApp
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 3秒以上 && アップデート処理
            var delayTask = Task.Delay(3000);
            var updateTask = UpdaterLogic.UpdateAsync();
            await Task.WhenAll(updateTask, delayTask);
            // アップデート完了後に必ず本体を起動（プロセスチェック無しで即起動）
            UpdaterLogic.LaunchMainExe();
            Application.Current.Shutdown();
        }
    }
}
