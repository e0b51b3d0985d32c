using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;

namespace LogAnalyzer.Core.Tests;

/// <summary>
/// FilterService 把模板存在应用数据目录下；这里把该目录（XDG_CONFIG_HOME）指向每个测试自己的临时目录
/// </summary>
[Collection("FilterTemplates")]
public class TemplateTests
{
    private readonly string _templatesFile;

    public TemplateTests()
    {
        var configHome = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        _templatesFile = Path.Combine(configHome, "WebsiteLogAnalyzer", "Filters", "templates.json");
    }

    private static FilterGroup Template(string name, bool builtIn = false) => new()
    {
        Name = name,
        Description = "测试模板",
        IsBuiltIn = builtIn,
        CombineLogic = CombineLogic.Or,
        Rules = { new FilterRule { Name = "IP", Type = FilterType.IpRange, Value = "10.0.0.0/8", Logic = FilterLogic.Exclude, Enabled = false } }
    };

    private static List<FilterGroup> Saved() => new FilterService().GetAllTemplates().Where(t => !t.IsBuiltIn).ToList();

    [Fact]
    public void SaveTemplate_IsReadBackByANewService()
    {
        new FilterService().SaveTemplate(Template("我的模板"));

        var all = new FilterService().GetAllTemplates();
        var saved = all.Last();
        var rule = Assert.Single(saved.Rules);

        Assert.True(all.Take(all.Count - 1).All(t => t.IsBuiltIn));
        Assert.Equal(("我的模板", "测试模板", CombineLogic.Or, false), (saved.Name, saved.Description, saved.CombineLogic, saved.IsBuiltIn));
        Assert.Equal((FilterType.IpRange, "10.0.0.0/8", FilterLogic.Exclude, false), (rule.Type, rule.Value, rule.Logic, rule.Enabled));
    }

    [Fact]
    public void SaveTemplate_RefusesBuiltInAndReplacesSameName()
    {
        var service = new FilterService();
        service.SaveTemplate(Template("内置", builtIn: true));
        service.SaveTemplate(Template("同名"));
        service.SaveTemplate(Template("同名"));

        Assert.Equal("同名", Assert.Single(Saved()).Name);
    }

    [Fact]
    public void DeleteTemplate_RemovesItFromTheFile()
    {
        new FilterService().SaveTemplate(Template("要删除"));
        new FilterService().SaveTemplate(Template("保留"));

        new FilterService().DeleteTemplate("要删除");

        Assert.Equal("保留", Assert.Single(Saved()).Name);
    }

    [Fact]
    public void UnreadableFile_GivesNoSavedTemplates()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_templatesFile)!);
        File.WriteAllText(_templatesFile, "{ not json");

        Assert.Empty(Saved());
        Assert.Equal(QuickFilters.GetAllBuiltIn().Count, new FilterService().GetAllTemplates().Count);
    }

    [Fact]
    public void ConvertToPythonArgs_GroupsEnabledRulesByKey()
    {
        var group = new FilterGroup
        {
            CombineLogic = CombineLogic.Or,
            Rules =
            {
                new FilterRule { Type = FilterType.IpAddress, Value = "10.0.0.1" },
                new FilterRule { Type = FilterType.IpRange, Value = "10.0.0.0/8" },
                new FilterRule { Type = FilterType.Url, Value = "^/api" },
                new FilterRule { Type = FilterType.UserAgent, Value = "bot", Enabled = false }
            }
        };
        var service = new FilterService();

        var args = service.ConvertToPythonArgs(group);

        Assert.Equal(new[] { "combine_logic", "filter_ips", "filter_urls" }, args.Keys.Order());
        Assert.Equal(2, ((System.Collections.IList)args["filter_ips"]).Count);
        Assert.Equal("or", args["combine_logic"]);
        group.Enabled = false;
        Assert.Empty(service.ConvertToPythonArgs(group));
    }
}
