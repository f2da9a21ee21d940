// Stand-in for the part of Visual Studio's automation model (EnvDTE) that the data adapter
// designer's "Generate Dataset..." uses: a project kept in a folder, served as the EnvDTE.DTE whose
// selected item belongs to it. The project is named after its folder, its file is
// <folder>/<name>.csproj and its default namespace is its name. ProjectItems.AddFromFile records the
// file as an item whose CustomTool property can be set; Visual Studio's custom tools don't run.
using System;
using System.Collections.Generic;
using System.IO;

namespace EnvDTE.FolderProject
{
	public sealed class FolderProject
	{
		/// <summary>A file added to the project, with the custom tool set on it.</summary>
		public sealed class Item
		{
			public string FileName { get; internal set; }
			public string CustomTool { get; internal set; }
		}

		public FolderProject(string folder)
		{
			Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
			Name = Path.GetFileName(Folder);
			Items = new List<Item>();
			Project project = MemberProxy.Create<Project>(new Dictionary<string, Func<object[], object>> {
				{ "get_FileName", args => Path.Combine(Folder, Name + ".csproj") },
				{ "get_Name", args => Name },
				{ "get_Properties", args => Properties(Property("DefaultNamespace", () => Name, null)) },
				{ "get_ProjectItems", args => MemberProxy.Create<ProjectItems>(new Dictionary<string, Func<object[], object>> {
					{ "AddFromFile", args2 => AddFromFile((string)args2[0]) },
				}) },
			});
			ProjectItem selected = MemberProxy.Create<ProjectItem>(new Dictionary<string, Func<object[], object>> {
				{ "get_ContainingProject", args => project },
			});
			SelectedItem selectedItem = MemberProxy.Create<SelectedItem>(new Dictionary<string, Func<object[], object>> {
				{ "get_ProjectItem", args => selected },
			});
			SelectedItems selectedItems = MemberProxy.Create<SelectedItems>(new Dictionary<string, Func<object[], object>> {
				{ "Item", args => selectedItem },
			});
			Dte = MemberProxy.Create<DTE>(new Dictionary<string, Func<object[], object>> {
				{ "get_SelectedItems", args => selectedItems },
			});
		}

		public string Folder { get; private set; }

		public string Name { get; private set; }

		/// <summary>The files added to the project, in the order they were added.</summary>
		public List<Item> Items { get; private set; }

		/// <summary>The host as the designer asks its site for it, typeof(EnvDTE.DTE).</summary>
		public DTE Dte { get; private set; }

		private ProjectItem AddFromFile(string fileName)
		{
			Item item = new Item { FileName = fileName };
			Items.Add(item);
			return MemberProxy.Create<ProjectItem>(new Dictionary<string, Func<object[], object>> {
				{ "get_Properties", args => Properties(Property("CustomTool", () => item.CustomTool, value => item.CustomTool = (string)value)) },
			});
		}

		private static Properties Properties(params Property[] properties)
		{
			return MemberProxy.Create<Properties>(new Dictionary<string, Func<object[], object>> {
				{ "GetEnumerator", args => properties.GetEnumerator() },
			});
		}

		private static Property Property(string name, Func<object> get, Action<object> set)
		{
			Dictionary<string, Func<object[], object>> members = new Dictionary<string, Func<object[], object>> {
				{ "get_Name", args => name },
				{ "get_Value", args => get() },
			};
			if (set != null)
				members.Add("set_Value", args => { set(args[0]); return null; });
			return MemberProxy.Create<Property>(members);
		}
	}
}
