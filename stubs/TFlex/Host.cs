// Plain stand-in for the T-FLEX CAD host API: only what MidaNex.TFlex.Addin and its host example
// call. It keeps what a plug-in registers so the host example can list it, and has the two entry
// points a host uses: load a plug-in and run one of its commands on the active document.
using System;
using System.Collections.Generic;
using System.Drawing;
using TFlex.Model;

namespace TFlex
{
    public abstract class PluginFactory
    {
        public abstract Guid ID { get; }
        public abstract string Name { get; }
        public abstract Plugin CreateInstance();
    }

    public sealed class PluginCommand
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public Icon SmallIcon { get; set; }
        public Icon LargeIcon { get; set; }
    }

    /// <summary>A toolbar or main bar panel and the command ids placed on it.</summary>
    public sealed class CommandBar
    {
        public string Name { get; set; }
        public int[] Ids { get; set; }
        public Guid PanelId { get; set; }
    }

    public class Plugin
    {
        public Plugin(PluginFactory factory)
        {
            Factory = factory;
        }

        public PluginFactory Factory { get; }
        public List<PluginCommand> Commands { get; } = new List<PluginCommand>();
        public List<CommandBar> Toolbars { get; } = new List<CommandBar>();
        public List<CommandBar> MainBarPanels { get; } = new List<CommandBar>();

        protected virtual void OnInitialize() { }
        protected virtual void OnCreateTools() { }
        protected virtual void OnCommand(Document document, int id) { }

        protected void RegisterCommand(int id, string text, Icon smallIcon, Icon largeIcon) =>
            Commands.Add(new PluginCommand { Id = id, Text = text, SmallIcon = smallIcon, LargeIcon = largeIcon });

        protected void CreateToolbar(string name, int[] ids, bool visible) =>
            Toolbars.Add(new CommandBar { Name = name, Ids = ids });

        protected void CreateMainBarPanel(string name, int[] ids, Guid id, bool visible) =>
            MainBarPanels.Add(new CommandBar { Name = name, Ids = ids, PanelId = id });

        internal void Load()
        {
            OnInitialize();
            OnCreateTools();
        }

        internal void Command(Document document, int id) => OnCommand(document, id);
    }

    public static class Application
    {
        /// <summary>The document the host has open, or null.</summary>
        public static Document ActiveDocument { get; set; }

        public static void LoadPlugin(Plugin plugin) => plugin.Load();

        /// <summary>What a click on the command's button does.</summary>
        public static void RunCommand(Plugin plugin, int id) => plugin.Command(ActiveDocument, id);
    }

    public static class RibbonBar
    {
        public static RibbonTab ApplicationsTab { get; } = new RibbonTab();
    }

    public sealed class RibbonTab
    {
        public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>();

        public RibbonGroup AddGroup(string name)
        {
            var group = new RibbonGroup { Name = name };
            Groups.Add(group);
            return group;
        }
    }

    public sealed class RibbonGroup
    {
        public string Name { get; set; }
        public List<(int Id, Plugin Plugin)> Buttons { get; } = new List<(int, Plugin)>();

        public void AddButton(int id, Plugin plugin) => Buttons.Add((id, plugin));
    }
}
