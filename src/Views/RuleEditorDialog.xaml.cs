/*
 * Implements an add/edit dialog for one FilterRule, plus a small code-built window for trying a
 * rule on sample text. The constructor loads an existing rule into the controls, if one is given.
 * From then on, changes to the type or value refresh the hint and the live validation panel. Test
 * and OK both run the same full check through ValidateInput, then build a fresh rule from the
 * controls with CreateRule. The caller reads ResultRule after the dialog closes with a true
 * DialogResult. ValidateValue and ValidateInput repeat the same per-type format switch, so a rule
 * change for one type has to be made in both.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;
using Serilog;

namespace LogAnalyzer.Core.Views
{
    /// <summary>
    /// 规则编辑对话框
    /// </summary>
    public partial class RuleEditorDialog : Window
    {
        /// <summary>
        /// Set only by OK_Click; it stays null when the dialog is cancelled or closed any other
        /// way.
        /// </summary>
        public FilterRule? ResultRule { get; private set; }
        /// <summary>
        /// The rule being edited, or null when adding; it switches the title, pre-fills the fields
        /// and supplies CreatedAt to CreateRule.
        /// </summary>
        private readonly FilterRule? _originalRule;

        public RuleEditorDialog(FilterRule? existingRule = null)
        {
            InitializeComponent();
            _originalRule = existingRule;

            // Order matters: InitializeUI selects a default type first, and LoadExistingRule then
            // overrides it with the stored type.
            InitializeUI();
            LoadExistingRule();
            // Called last so the hint and case-sensitivity state match the final selection,
            // whatever events fired while the fields were loading.
            UpdateHint();
        }

        /// <summary>
        /// 初始化UI
        /// </summary>
        private void InitializeUI()
        {
            // Index 0 is the default type for a new rule, and the fallback when an existing rule's
            // type has no matching item.
            FilterTypeComboBox.SelectedIndex = 0;

            if (_originalRule != null)
            {
                Title = "编辑规则";
            }
            else
            {
                Title = "添加规则";
            }
        }

        /// <summary>
        /// 加载现有规则
        /// </summary>
        private void LoadExistingRule()
        {
            if (_originalRule == null) return;

            RuleNameTextBox.Text = _originalRule.Name;
            ValueTextBox.Text = _originalRule.Value;
            DescriptionTextBox.Text = _originalRule.Description ?? "";
            CaseSensitiveCheckBox.IsChecked = _originalRule.CaseSensitive;
            EnabledCheckBox.IsChecked = _originalRule.Enabled;

            // 设置过滤类型
            foreach (ComboBoxItem item in FilterTypeComboBox.Items)
            {
                // Items are matched by comparing each item's Tag text with the enum member name,
                // e.g. Tag "IpRange" against FilterType.IpRange; if no Tag matches, the default
                // selection stays.
                if (item.Tag?.ToString() == _originalRule.Type.ToString())
                {
                    FilterTypeComboBox.SelectedItem = item;
                    break;
                }
            }

            // 设置逻辑
            if (_originalRule.Logic == FilterLogic.Include)
            {
                IncludeRadio.IsChecked = true;
            }
            else
            {
                ExcludeRadio.IsChecked = true;
            }
        }

        /// <summary>
        /// 过滤类型改变
        /// </summary>
        private void FilterTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHint();
            ValidateValue();
        }

        /// <summary>
        /// 值文本改变
        /// </summary>
        private void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateValue();
        }

        /// <summary>
        /// 更新提示
        /// </summary>
        private void UpdateHint()
        {
            // No selected item means there is no type yet, so the hint is left unchanged.
            if (!(FilterTypeComboBox.SelectedItem is ComboBoxItem selectedItem)) return;

            var type = selectedItem.Tag?.ToString();
            // Tags are compared with nameof strings, so a Tag must spell the FilterType member
            // exactly; unknown or null tags get the generic hint.
            string hint = type switch
            {
                nameof(FilterType.Keyword) => "💡 提示：输入要搜索的关键词，支持中英文。例如：error、错误、404",
                nameof(FilterType.Regex) => "💡 提示：输入正则表达式。例如：^/api/.*（以/api/开头）、\\.(jpg|png)$（以.jpg或.png结尾）",
                nameof(FilterType.IpAddress) => "💡 提示：输入IP地址。例如：192.168.1.1、10.0.0.5",
                nameof(FilterType.IpRange) => "💡 提示：输入CIDR格式的IP范围。例如：192.168.1.0/24、10.0.0.0/16",
                nameof(FilterType.UserAgent) => "💡 提示：输入User-Agent匹配模式（支持正则）。例如：Mozilla、Chrome、bot",
                nameof(FilterType.StatusCode) => "💡 提示：输入状态码或正则。例如：404、5[0-9]{2}（所有5xx错误）",
                nameof(FilterType.Method) => "💡 提示：输入HTTP方法。例如：GET、POST、PUT、DELETE",
                nameof(FilterType.Url) => "💡 提示：输入URL路径匹配模式（支持正则）。例如：/admin/、^/api/users/.*",
                nameof(FilterType.ResponseSize) => "💡 提示：输入响应大小阈值（字节）。例如：1048576（1MB）、10485760（10MB）",
                _ => "💡 提示：请输入匹配值"
            };

            HintText.Text = hint;

            // 根据类型启用/禁用大小写选项
            var isCaseSensitiveApplicable = type == nameof(FilterType.Keyword) ||
                                            type == nameof(FilterType.Regex) ||
                                            type == nameof(FilterType.UserAgent) ||
                                            type == nameof(FilterType.Url);

            CaseSensitiveCheckBox.IsEnabled = isCaseSensitiveApplicable;
        }

        /// <summary>
        /// 验证输入值
        /// </summary>
        private void ValidateValue()
        {
            // Blank input hides the panel instead of reporting an error, so an empty field shows
            // no feedback until the user submits.
            if (string.IsNullOrWhiteSpace(ValueTextBox.Text))
            {
                HideValidation();
                return;
            }

            // With no selected type, the method returns without hiding the panel, so any earlier
            // message stays visible.
            if (!(FilterTypeComboBox.SelectedItem is ComboBoxItem selectedItem)) return;

            var type = selectedItem.Tag?.ToString();
            var value = ValueTextBox.Text.Trim();

            // Only Regex, IpAddress, IpRange and ResponseSize are checked. Every other type counts
            // as valid, so any non-blank Keyword or Url value shows the success message. For
            // ResponseSize, "1048576" passes and "1MB" fails long.TryParse.
            bool isValid = type switch
            {
                nameof(FilterType.Regex) => FilterService.ValidateRegex(value),
                nameof(FilterType.IpAddress) => FilterService.ValidateIpAddress(value),
                nameof(FilterType.IpRange) => FilterService.ValidateCidr(value),
                nameof(FilterType.ResponseSize) => long.TryParse(value, out _),
                _ => true
            };

            if (isValid)
            {
                ShowValidation(true, "✓ 格式正确");
            }
            else
            {
                var message = type switch
                {
                    nameof(FilterType.Regex) => "✗ 正则表达式格式错误",
                    nameof(FilterType.IpAddress) => "✗ IP地址格式错误",
                    nameof(FilterType.IpRange) => "✗ CIDR格式错误（正确格式：192.168.1.0/24）",
                    nameof(FilterType.ResponseSize) => "✗ 必须是数字（字节数）",
                    _ => "✗ 格式错误"
                };
                ShowValidation(false, message);
            }
        }

        /// <summary>
        /// 显示验证信息
        /// </summary>
        private void ShowValidation(bool success, string message)
        {
            // Both branches set the same six properties, so each call fully replaces the look left
            // by the previous one.
            ValidationPanel.Visibility = Visibility.Visible;

            if (success)
            {
                ValidationPanel.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 245, 233));
                ValidationPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                ValidationPanel.BorderThickness = new Thickness(1);
                ValidationIcon.Text = "✓";
                ValidationIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 142, 60));
                ValidationText.Text = message;
                ValidationText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 142, 60));
            }
            else
            {
                ValidationPanel.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 235, 238));
                ValidationPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                ValidationPanel.BorderThickness = new Thickness(1);
                ValidationIcon.Text = "✗";
                ValidationIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));
                ValidationText.Text = message;
                ValidationText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));
            }
        }

        /// <summary>
        /// 隐藏验证信息
        /// </summary>
        private void HideValidation()
        {
            ValidationPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 测试规则
        /// </summary>
        private void TestRule_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same blocking check as OK, so the test window only ever receives a rule
            // that would also be accepted.
            if (!ValidateInput(out var error))
            {
                MessageBox.Show(error, "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Builds a separate rule from the current fields; ResultRule and DialogResult are not
            // touched, so testing never commits anything.
            var rule = CreateRule();
            // Setting Owner lets the test window's CenterOwner startup location center it over
            // this dialog.
            var testDialog = new RuleTestDialog(rule) { Owner = this };
            testDialog.ShowDialog();
        }

        /// <summary>
        /// 确定按钮
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput(out var error))
            {
                MessageBox.Show(error, "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ResultRule is assigned before DialogResult so it is already set when ShowDialog
            // returns true to the caller.
            ResultRule = CreateRule();
            DialogResult = true;
            Log.Information("规则编辑完成: " + ResultRule.Name);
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

        /// <summary>
        /// 验证输入
        /// </summary>
        private bool ValidateInput(out string errorMessage)
        {
            // Empty on success; on failure it holds the first problem found.
            errorMessage = "";

            // The checks run in a fixed order: name, value, type, then format. Only the first
            // failure is reported and its field focused, so with both name and value empty the
            // user sees the name message.
            if (string.IsNullOrWhiteSpace(RuleNameTextBox.Text))
            {
                errorMessage = "请输入规则名称";
                RuleNameTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(ValueTextBox.Text))
            {
                errorMessage = "请输入匹配值";
                ValueTextBox.Focus();
                return false;
            }

            if (!(FilterTypeComboBox.SelectedItem is ComboBoxItem selectedItem))
            {
                errorMessage = "请选择过滤类型";
                return false;
            }

            var type = selectedItem.Tag?.ToString();
            // Trimmed, matching what CreateRule stores, so the checked text is the saved text.
            var value = ValueTextBox.Text.Trim();

            bool isValid = type switch
            {
                nameof(FilterType.Regex) => FilterService.ValidateRegex(value),
                nameof(FilterType.IpAddress) => FilterService.ValidateIpAddress(value),
                nameof(FilterType.IpRange) => FilterService.ValidateCidr(value),
                nameof(FilterType.ResponseSize) => long.TryParse(value, out _),
                _ => true
            };

            if (!isValid)
            {
                errorMessage = type switch
                {
                    nameof(FilterType.Regex) => "正则表达式格式错误",
                    nameof(FilterType.IpAddress) => "IP地址格式错误",
                    nameof(FilterType.IpRange) => "CIDR格式错误（正确格式：192.168.1.0/24）",
                    nameof(FilterType.ResponseSize) => "响应大小必须是数字（字节数）",
                    _ => "输入格式错误"
                };
                ValueTextBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 创建规则
        /// </summary>
        private FilterRule CreateRule()
        {
            // Falls back to "Keyword" when nothing is selected. Enum.Parse throws if a Tag is not
            // a FilterType member name, so item Tags must stay in step with the enum.
            var type = (FilterType)Enum.Parse(typeof(FilterType),
                (FilterTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Keyword");

            return new FilterRule
            {
                Name = RuleNameTextBox.Text.Trim(),
                Type = type,
                Logic = IncludeRadio.IsChecked == true ? FilterLogic.Include : FilterLogic.Exclude,
                Value = ValueTextBox.Text.Trim(),
                CaseSensitive = CaseSensitiveCheckBox.IsChecked == true,
                Enabled = EnabledCheckBox.IsChecked == true,
                Description = DescriptionTextBox.Text.Trim(),
                CreatedAt = _originalRule?.CreatedAt ?? DateTime.Now
            };
        }
    }

    /// <summary>
    /// 规则测试对话框
    /// </summary>
    public class RuleTestDialog : Window
    {
        /// <summary>
        /// Built entirely in code with no XAML. It shows the rule's fields, and the Test button
        /// checks typed text against the rule.
        /// </summary>
        public RuleTestDialog(FilterRule rule)
        {
            Title = "测试规则";
            Width = 500;
            Height = 350;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(20) };

            panel.Children.Add(new TextBlock
            {
                Text = "规则测试功能",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "规则名称：" + rule.Name,
                Margin = new Thickness(0, 5, 0, 5)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"类型：{rule.Type}",
                Margin = new Thickness(0, 5, 0, 5)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "逻辑：" + (rule.Logic == FilterLogic.Include ? "包含" : "排除"),
                Margin = new Thickness(0, 5, 0, 5)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "匹配值：" + rule.Value,
                Margin = new Thickness(0, 5, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "输入测试数据：",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 5)
            });

            var testInput = new TextBox
            {
                Height = 80,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(testInput);

            var testButton = new Button
            {
                Content = "测试匹配",
                Width = 100,
                Height = 32,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            panel.Children.Add(testButton);

            var resultText = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(resultText);

            testButton.Click += (s, e) =>
            {
                // Blank input is reported here and never reaches the matcher.
                if (string.IsNullOrWhiteSpace(testInput.Text))
                {
                    resultText.Text = "请输入测试数据";
                    return;
                }

                try
                {
                    // The test text stands in for the field the rule reads, and is matched the
                    // same way the filter matches it; Matches also flips the result for Exclude.
                    var text = testInput.Text.Trim();
                    var entry = new LogEntry
                    {
                        RawLine = text, Ip = text, Method = text, Url = text, UserAgent = text,
                        Status = int.TryParse(text, out var status) ? status : 0,
                        Size = long.TryParse(text, out var size) ? size : 0
                    };
                    var shouldSelect = FilterService.Matches(rule, entry);
                    resultText.Text = shouldSelect ?
                        "✓ 匹配成功：此数据会被过滤器选中" :
                        "✗ 不匹配：此数据会被过滤器排除";
                    resultText.Foreground = shouldSelect ?
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green) :
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                }
                catch (Exception ex)
                {
                    resultText.Text = "✗ 测试出错：" + ex.Message;
                    resultText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                }
            };

            Content = panel;
        }
    }
}
