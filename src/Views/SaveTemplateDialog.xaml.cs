/*
 * Collects a name and description for saving a filter template. On Save it checks the trimmed name
 * and copies both values into TemplateName and TemplateDescription, and the caller reads them
 * after a true DialogResult.
 */
using System.Linq;
using System.Windows;
using Serilog;

namespace LogAnalyzer.Core.Views
{
    /// <summary>
    /// 保存模板对话框
    /// </summary>
    public partial class SaveTemplateDialog : Window
    {
        /// <summary>
        /// Both stay empty strings unless Save succeeds.
        /// </summary>
        public string TemplateName { get; private set; } = "";
        public string TemplateDescription { get; private set; } = "";

        public SaveTemplateDialog()
        {
            InitializeComponent();
            TemplateNameTextBox.Focus();
        }

        /// <summary>
        /// 确定按钮
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = TemplateNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请输入模板名称", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TemplateNameTextBox.Focus();
                return;
            }

            // Measured after trimming, so a 50-character name passes and 51 characters are
            // rejected.
            if (name.Length > 50)
            {
                MessageBox.Show("模板名称过长，请控制在50个字符以内", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TemplateNameTextBox.Focus();
                return;
            }

            // 检查非法字符
            var invalidChars = new[] { '/', '\\', ':', '*', '?', '\"', '<', '>', '|' };
            if (name.Any(c => invalidChars.Contains(c)))
            {
                MessageBox.Show("模板名称不能包含以下字符：/ \\ : * ? \" < > |", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TemplateNameTextBox.Focus();
                return;
            }

            TemplateName = name;
            TemplateDescription = DescriptionTextBox.Text.Trim();

            Log.Information("保存过滤器模板: " + TemplateName);

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 取消按钮
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
