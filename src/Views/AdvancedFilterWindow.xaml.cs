/*
 * Runs a modal window where the user builds one working FilterGroup of rules from built-in quick
 * filters, a rule editor dialog or saved templates, then hands it back to the caller. Every
 * handler that changes the rule list rebinds the grid and refreshes the summary line, so the
 * display follows the list. Templates are read, saved and deleted through a FilterService, and the
 * template list is reloaded after each save or delete. The AND/OR radio buttons supply the combine
 * logic when saving or applying, and loading a template sets them. Apply stores the working group
 * in ResultFilter and closes with a true dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;
using Serilog;

namespace LogAnalyzer.Core.Views;

/// <summary>
/// 高级过滤窗口
/// </summary>
public partial class AdvancedFilterWindow : Window
{
    /// <summary>
    /// One service instance serves all template reads, saves and deletes while the window is open.
    /// </summary>
    private readonly FilterService _filterService;
    /// <summary>
    /// Every handler edits this working rule set, and Apply assigns it to ResultFilter.
    /// </summary>
    private FilterGroup _currentFilter;

    /// <summary>
    /// Stays null unless Apply succeeds, so it is still null after Cancel or any other way of
    /// closing.
    /// </summary>
    public FilterGroup? ResultFilter { get; private set; }

    public AdvancedFilterWindow()
    {
        // The loaders below set ItemsSource and text on named controls, so InitializeComponent
        // must run first.
        InitializeComponent();
        _filterService = new FilterService();
        _currentFilter = new FilterGroup();

        LoadQuickFilters();
        LoadTemplates();
        UpdateRulesSummary();
    }

    private void LoadQuickFilters()
    {
        var quickFilters = QuickFilters.GetAllBuiltIn();
        // Each quick filter is a FilterGroup, and QuickFilter_Click reads it back from the clicked
        // item's DataContext.
        QuickFiltersPanel.ItemsSource = quickFilters;
        Log.Information($"加载了 {quickFilters.Count} 个快速过滤器");
    }

    private void LoadTemplates()
    {
        // Runs again after each template save or delete, so the list shows the service's current
        // set.
        var templates = _filterService.GetAllTemplates();
        TemplatesListBox.ItemsSource = templates;
        Log.Information($"加载了 {templates.Count} 个过滤器模板");
    }

    private void UpdateRulesSummary()
    {
        // Example: 5 rules with 3 enabled gives total 5, enabled 3 and disabled 2.
        int total = _currentFilter.Rules.Count;
        int enabled = _currentFilter.Rules.Count(r => r.Enabled);
        int disabled = total - enabled;

        RulesSummary.Text = $"当前规则：{total}条 | 已启用：{enabled}条 | 已禁用：{disabled}条";
    }

    private void QuickFilter_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext must be a FilterGroup, otherwise the click is ignored.
        if (sender is not Border border || border.DataContext is not FilterGroup filter)
            return;

        // 将快速过滤的规则添加到当前过滤器
        foreach (var rule in filter.Rules)
        {
            // Each rule is copied into a new FilterRule, so edits to it leave the quick filter's
            // own rule objects alone. Rules are appended, so clicking twice adds the same rules
            // twice. Enabled is not copied, so it keeps FilterRule's initial value.
            var newRule = new FilterRule
            {
                Name = rule.Name,
                Type = rule.Type,
                Logic = rule.Logic,
                Value = rule.Value,
                CaseSensitive = rule.CaseSensitive,
                Description = rule.Description
            };
            _currentFilter.Rules.Add(newRule);
        }

        // Assigning the same collection again is not a property change, so ItemsSource is nulled
        // first to make the grid re-read the list after it was changed in place.
        RulesDataGrid.ItemsSource = null;
        RulesDataGrid.ItemsSource = _currentFilter.Rules;
        UpdateRulesSummary();
        StatusMessage.Text = $"✓ 已应用快速过滤：{filter.Name}";

        Log.Information($"应用快速过滤：{filter.Name}");
    }

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        // A null argument opens the editor for a new rule, and the rule is added only when the
        // dialog returns true with a result.
        var dialog = new RuleEditorDialog(null);
        if (dialog.ShowDialog() == true && dialog.ResultRule != null)
        {
            _currentFilter.Rules.Add(dialog.ResultRule);
            RulesDataGrid.ItemsSource = null;
            RulesDataGrid.ItemsSource = _currentFilter.Rules;
            UpdateRulesSummary();
            StatusMessage.Text = "✓ 规则已添加";
        }
    }

    private void EditRule_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not FilterRule rule)
            return;

        var dialog = new RuleEditorDialog(rule);
        if (dialog.ShowDialog() == true && dialog.ResultRule != null)
        {
            // The dialog's result replaces the edited rule at the same position, which keeps rule
            // order. If the rule is no longer in the list, index is -1 and nothing changes.
            int index = _currentFilter.Rules.IndexOf(rule);
            if (index >= 0)
            {
                _currentFilter.Rules[index] = dialog.ResultRule;
                RulesDataGrid.ItemsSource = null;
                RulesDataGrid.ItemsSource = _currentFilter.Rules;
                UpdateRulesSummary();
                StatusMessage.Text = "✓ 规则已更新";
            }
        }
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not FilterRule rule)
            return;

        // The rule is removed only on an explicit Yes.
        if (MessageBox.Show($"确定要删除规则「{rule.Name}」吗？", "确认删除",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _currentFilter.Rules.Remove(rule);
            RulesDataGrid.ItemsSource = null;
            RulesDataGrid.ItemsSource = _currentFilter.Rules;
            UpdateRulesSummary();
            StatusMessage.Text = "✓ 规则已删除";
        }
    }

    private void LoadTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Templates are loaded from the template tab's own buttons (ApplyTemplate_Click), so this
        // handler only points the user there.
        StatusMessage.Text = "请在「我的模板」标签页中选择要加载的模板";
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        // An empty rule set is refused before the name dialog opens.
        if (_currentFilter.Rules.Count == 0)
        {
            MessageBox.Show("没有可保存的规则", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveTemplateDialog();
        // A blank or whitespace-only name ends the save just as a cancelled dialog does.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.TemplateName))
        {
            // Rules gets a new collection built from the working list, so later clearing or adding
            // of working rules does not change the saved template's list. The combine logic comes
            // from the radio buttons, not from _currentFilter.
            var template = new FilterGroup
            {
                Name = dialog.TemplateName,
                Description = dialog.TemplateDescription,
                Rules = new(_currentFilter.Rules),
                CombineLogic = RadioAnd.IsChecked == true ? CombineLogic.And : CombineLogic.Or
            };

            try
            {
                // If saving fails, the error is shown and the template list is not reloaded.
                _filterService.SaveTemplate(template);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存模板失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            LoadTemplates();
            StatusMessage.Text = $"✓ 模板「{template.Name}」已保存";
        }
    }

    private void ApplyTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not FilterGroup template)
            return;

        // Unlike quick filters, a template replaces the working rules instead of adding to them.
        // Each rule becomes a new object, and Enabled is carried over.
        _currentFilter.Rules.Clear();
        foreach (var rule in template.Rules)
        {
            _currentFilter.Rules.Add(new FilterRule
            {
                Name = rule.Name,
                Type = rule.Type,
                Logic = rule.Logic,
                Value = rule.Value,
                CaseSensitive = rule.CaseSensitive,
                Description = rule.Description,
                Enabled = rule.Enabled
            });
        }
        // The radio buttons are set to match, because a later save or Apply reads the logic from
        // them.
        _currentFilter.CombineLogic = template.CombineLogic;

        if (template.CombineLogic == CombineLogic.And)
            RadioAnd.IsChecked = true;
        else
            RadioOr.IsChecked = true;

        RulesDataGrid.ItemsSource = null;
        RulesDataGrid.ItemsSource = _currentFilter.Rules;
        UpdateRulesSummary();
        StatusMessage.Text = $"✓ 已应用模板：{template.Name}";
    }

    private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not FilterGroup template)
            return;

        // Built-in templates are refused before the confirmation, so only user templates reach the
        // service.
        if (template.IsBuiltIn)
        {
            MessageBox.Show("内置模板不能删除", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"确定要删除模板「{template.Name}」吗？", "确认删除",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                // Templates are deleted by name.
                _filterService.DeleteTemplate(template.Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除模板失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            LoadTemplates();
            StatusMessage.Text = $"✓ 模板「{template.Name}」已删除";
        }
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // When there are no rules, the handler returns without asking.
        if (_currentFilter.Rules.Count == 0)
            return;

        if (MessageBox.Show("确定要清除所有规则吗？", "确认清除",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _currentFilter.Rules.Clear();
            // The grid is left unbound here, and the next add or apply binds it to the list again.
            RulesDataGrid.ItemsSource = null;
            UpdateRulesSummary();
            StatusMessage.Text = "✓ 已清除所有规则";
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // An empty rule set is refused, so ResultFilter is never set to a group with no rules at
        // the time of Apply.
        if (_currentFilter.Rules.Count == 0)
        {
            MessageBox.Show("请至少添加一条过滤规则", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 确保使用当前的规则组合逻辑
        _currentFilter.CombineLogic = RadioAnd.IsChecked == true
            ? CombineLogic.And
            : CombineLogic.Or;

        // The caller receives the working group itself. Setting DialogResult ends the ShowDialog
        // call with true.
        ResultFilter = _currentFilter;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false dialog result leaves ResultFilter unset.
        DialogResult = false;
        Close();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // Shows fixed help text and reads none of the window's state.
        MessageBox.Show(
            "高级搜索和过滤 - 使用帮助\n\n" +
            "【功能说明】\n" +
            "• 快速过滤：一键应用常用过滤规则\n" +
            "• 自定义规则：创建个性化的过滤条件\n" +
            "• 我的模板：保存和管理常用的过滤器组合\n\n" +

            "【规则类型】\n" +
            "• 关键词搜索：在日志中搜索包含特定关键词的记录\n" +
            "• 正则表达式：使用正则表达式进行高级匹配\n" +
            "• IP地址：筛选特定IP的访问记录\n" +
            "• IP范围（CIDR）：例如 192.168.1.0/24\n" +
            "• User-Agent：根据浏览器/爬虫类型筛选\n" +
            "• 状态码：筛选特定HTTP状态码\n" +
            "• HTTP方法：GET、POST等\n" +
            "• URL路径：匹配特定的URL路径\n" +
            "• 响应大小：筛选大小超过指定值的响应\n\n" +

            "【组合逻辑】\n" +
            "• AND（与）：满足所有规则\n" +
            "• OR（或）：满足任意一条规则\n\n" +

            "【正则表达式示例】\n" +
            "• ^/api/：以/api/开头的URL\n" +
            "• \\.(jpg|png)$：以.jpg或.png结尾\n" +
            "• [0-9]{3}：三位数字\n" +
            "• .*error.*：包含error的内容\n\n" +

            "【提示】\n" +
            "1. 先使用快速过滤预设，再根据需要微调\n" +
            "2. 复杂的过滤规则可以保存为模板\n" +
            "3. 正则表达式支持完整的.NET正则语法\n" +
            "4. IP范围支持CIDR格式（如192.168.1.0/24）",
            "帮助", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
