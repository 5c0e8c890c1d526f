/*
 * Tests uploads against GraphStub: DoAction creates the album named in the settings when no usable
 * album id is saved, stores each added file there and reports progress once per file. The expected
 * results are read from GraphStub's printed lines, which give the album id and each file's size in
 * bytes. All the tests share one GraphStub, so albums carry over between tests;
 * GetAlbumsListsTheUsersAlbumsOnly uses the second user's token so that albums from the other
 * tests stay out of its list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace FacebookAction.Tests
{
    [Collection("Graph")]
    public class UploadTests
    {
        private GraphStubFixture m_graph;

        public UploadTests(GraphStubFixture graph)
        {
            m_graph = graph;
            m_graph.TakeLines();
        }

        [Fact]
        public void DoActionUploadsEachFileIntoOneNewAlbum()
        {
            // A token but no album id, so the first DoAction has to create "Holiday" and write the
            // new id back into AlbumId.
            FacebookActionImpl action = GraphStubFixture.Load(GraphStubFixture.Token, "Holiday", string.Empty);
            action.AddFile(GraphStubFixture.NewFile("first.txt", "abc"));
            action.AddFile(GraphStubFixture.NewFile("second.txt", "abcdef"));
            List<int> progress = new List<int>();
            action.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                progress.Add(e.ProgressPercentage);
            };

            action.DoAction();

            string albumId = action.AlbumId;
            Assert.NotEmpty(albumId);
            // Two files give one report each: 1 of 2 gives 50, and 2 of 2 gives 100.
            Assert.Equal(new int[] { 50, 100 }, progress);
            Assert.Equal(new string[]
            {
                "album " + albumId + " created: Holiday",
                "photo stored in album " + albumId + ": first.txt, 3 bytes",
                "photo stored in album " + albumId + ": second.txt, 6 bytes",
            }, m_graph.TakeLines());

            // A second run reuses the stored album id: no album is created, and the files added
            // earlier are expected to upload again.
            action.DoAction();

            Assert.Equal(albumId, action.AlbumId);
            Assert.Equal(new string[]
            {
                "photo stored in album " + albumId + ": first.txt, 3 bytes",
                "photo stored in album " + albumId + ": second.txt, 6 bytes",
            }, m_graph.TakeLines());
        }

        [Fact]
        public void SavedAlbumIdThatIsGoneIsReplacedByANewAlbum()
        {
            // GraphStub ids count up from 101 and it knows no album 999999, so the action is
            // expected to create a new album under the saved name.
            FacebookActionImpl action = GraphStubFixture.Load(GraphStubFixture.Token, "Deleted", "999999");
            action.AddFile(GraphStubFixture.NewFile("first.txt", "abc"));

            action.DoAction();

            Assert.NotEqual("999999", action.AlbumId);
            Assert.Equal(new string[]
            {
                "album " + action.AlbumId + " created: Deleted",
                "photo stored in album " + action.AlbumId + ": first.txt, 3 bytes",
            }, m_graph.TakeLines());
        }

        [Fact]
        public void CancelStopsBeforeTheNextFile()
        {
            FacebookActionImpl action = GraphStubFixture.Load(GraphStubFixture.Token, "Cancelled", string.Empty);
            action.AddFile(GraphStubFixture.NewFile("first.txt", "abc"));
            action.AddFile(GraphStubFixture.NewFile("second.txt", "abcdef"));
            action.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // Cancel is called during the first progress report, so only the first file should
                // reach the stub, and DoAction is expected to return normally.
                action.Cancel();
            };

            action.DoAction();

            Assert.Equal(new string[]
            {
                "album " + action.AlbumId + " created: Cancelled",
                "photo stored in album " + action.AlbumId + ": first.txt, 3 bytes",
            }, m_graph.TakeLines());
        }

        [Fact]
        public void MissingFileEndsInActionException()
        {
            FacebookActionImpl action = GraphStubFixture.Load(GraphStubFixture.Token, string.Empty, string.Empty);
            // A file that cannot be read must make DoAction throw, and the empty list of lines
            // shows no album was created before that.
            action.AddFile(new TestFile("/nonexistent/scan.jpg"));

            Assert.Throws<ActionException>(delegate()
            {
                action.DoAction();
            });
            Assert.Empty(m_graph.TakeLines());
        }

        [Fact]
        public void GetAlbumsListsTheUsersAlbumsOnly()
        {
            FacebookActionImpl action = GraphStubFixture.Load(GraphStubFixture.OtherToken, "One", string.Empty);
            action.DoAction();
            string firstId = action.AlbumId;
            action.AlbumName = "Two";
            action.AlbumId = string.Empty;
            // Emptying AlbumId makes the second run create a second album, and the two are
            // expected back in the order they were created.
            action.DoAction();

            AlbumInfo[] albums = action.GetAlbums();

            Assert.Equal(2, albums.Length);
            Assert.Equal("One", albums[0].Name);
            Assert.Equal(firstId, albums[0].Id);
            Assert.Equal("Two", albums[1].Name);
            Assert.Equal(action.AlbumId, albums[1].Id);
            // A token the stub does not know is expected to give an empty array, not an exception.
            Assert.Empty(GraphStubFixture.Load("rejected-token", string.Empty, string.Empty).GetAlbums());
        }

        [Fact]
        public void CanLoginOnlyWithATokenThatTheServiceAccepts()
        {
            // CanLogin is expected to be true only for a token the service accepts: false for an
            // empty token and false for one the stub rejects.
            Assert.True(GraphStubFixture.Load(GraphStubFixture.Token, string.Empty, string.Empty).CanLogin());
            Assert.False(GraphStubFixture.Load(string.Empty, string.Empty, string.Empty).CanLogin());
            Assert.False(GraphStubFixture.Load("rejected-token", string.Empty, string.Empty).CanLogin());
        }
    }
}
