/*
 * Shows a new MainForm and checks that its grid holds the form's own MuxerProject with a row
 * selected.
 */
using Muxer.Project;
using Xunit;

namespace Muxer.Tests
{
	public class MainFormTests
	{
		[Fact]
		public void OpensWithANewProjectInItsGrid()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				Assert.IsType<MuxerProject>(form.Grid.SelectedObject);
				Assert.Same(form.Project, form.Grid.SelectedObject);
				Assert.NotNull(form.Grid.SelectedGridItem);
			}
		}
	}
}
