using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace GetClips.Tests
{
    [TestFixture]
    public class FormMainTest : DvrTest
    {
        [Test]
        public void ListDaysShowsEveryDaySortedAndExpandShowsHoursWithClips()
        {
            using (FormMain form = new FormMain())
            {
                form.Show();
                Find<ToolStrip>(form).Items["BTN_GET_DATES"].PerformClick();

                TreeView tree = Find<TreeView>(form);
                // 20261130 counts three hours including the empty 10, and all three days appear
                // even though the DVR pages them two at a time.
                CollectionAssert.AreEqual(new[] { "20261130 [3 ore]", "20261201 [1 ore]", "20261202 [1 ore]" },
                    tree.Nodes.Cast<TreeNode>().Select(node => node.Text));

                tree.Nodes[0].Expand();
                CollectionAssert.AreEqual(new[] { "08", "09" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(node => node.Text));
            }
        }
    }
}
