/*
 * Tests sign-in: the dialog that asks for an access token, and a DoAction on a loaded action that
 * has no token. The call that shows the dialog returns only after the dialog is answered, so
 * AnswerDialog has to be started first; its background thread polls the open forms until the
 * AuthenticationForm shows, then types and clicks on the form's own thread. The constructor
 * empties the fixture's printed lines, so each test sees only the albums and photos it causes
 * itself.
 */
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Mivolix.DocumentCapture.UI;
using Xunit;

namespace FacebookAction.Tests
{
    [Collection("Graph")]
    public class SignInTests
    {
        private GraphStubFixture m_graph;

        public SignInTests(GraphStubFixture graph)
        {
            m_graph = graph;
            m_graph.TakeLines();
        }

        /// <summary>
        /// Waits on another thread for the sign-in dialog, then types the token and clicks OK, or
        /// clicks Cancel where the token is null.
        /// </summary>
        private static void AnswerDialog(string token)
        {
            Thread thread = new Thread(delegate()
            {
                // Polls every 100 ms for up to 200 tries, about 20 seconds; if no dialog shows in
                // that time the thread just ends.
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(100);
                    Form[] forms = new Form[Application.OpenForms.Count];
                    ((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
                    foreach (Form form in forms)
                    {
                        // Invoke needs a created handle, and a form not yet visible cannot be
                        // answered yet.
                        if (form is AuthenticationForm && form.IsHandleCreated && form.Visible)
                        {
                            // Controls may be used only on the thread that created them, so typing
                            // and clicking go through Invoke; with a null token the Cancel button
                            // is clicked instead of OK.
                            form.Invoke((MethodInvoker)delegate()
                            {
                                foreach (Control control in form.Controls)
                                {
                                    if (control is TextBox)
                                    {
                                        control.Text = token;
                                    }
                                }
                                (token == null ? form.CancelButton : form.AcceptButton).PerformClick();
                            });
                            return;
                        }
                    }
                }
            });
            // A background thread does not keep the test process alive if it is still polling when
            // the tests end.
            thread.IsBackground = true;
            thread.Start();
        }

        [Fact]
        public void DialogReturnsTheTypedTokenOrEmptyAfterCancel()
        {
            FacebookActionImpl action = new FacebookActionImpl();

            AnswerDialog("typed-token");
            // The call is expected to return the typed text after OK and an empty string, not
            // null, after Cancel.
            Assert.Equal("typed-token", action.ShowAuthentificationDialog(null));
            AnswerDialog(null);
            Assert.Equal(string.Empty, action.ShowAuthentificationDialog(null));
        }

        [Fact]
        public void DoActionWithoutATokenAsksForItAndUploads()
        {
            // With an empty token and album id, DoAction is expected to ask for a token before it
            // creates the album and uploads.
            FacebookActionImpl action = GraphStubFixture.Load(string.Empty, "Signed in", string.Empty);
            action.AddFile(GraphStubFixture.NewFile("first.txt", "abc"));

            AnswerDialog(GraphStubFixture.Token);
            action.DoAction();

            // The typed token is expected to stay on the action, and the lines show the album
            // created before the single 3-byte upload.
            Assert.Equal(GraphStubFixture.Token, action.AccessToken);
            Assert.Equal(new string[]
            {
                "album " + action.AlbumId + " created: Signed in",
                "photo stored in album " + action.AlbumId + ": first.txt, 3 bytes",
            }, m_graph.TakeLines());
        }

        [Fact]
        public void CancelledSignInEndsInActionException()
        {
            FacebookActionImpl action = GraphStubFixture.Load(string.Empty, "Not signed in", string.Empty);
            action.AddFile(GraphStubFixture.NewFile("first.txt", "abc"));
            // Reads the expected message from the action assembly's own resources rather than from
            // a copied string.
            ResourceManager resources = new ResourceManager("FacebookAction.Properties.Resources", typeof(FacebookActionImpl).Assembly);

            AnswerDialog(null);
            ActionException exception = Assert.Throws<ActionException>(delegate()
            {
                action.DoAction();
            });

            Assert.Equal(resources.GetString("FAILURE_TO_LOGIN_FACEBOOK"), exception.Message);
            // No lines means that, once sign-in was cancelled, no album was created and no photo
            // stored.
            Assert.Empty(m_graph.TakeLines());
        }
    }
}
