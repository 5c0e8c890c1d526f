/*
 * Checks that an action's settings come back through Save and ActionFactory.Create, that the
 * access token is not written in plain text, and that loading copes with a foreign type id, an
 * unknown element and an empty settings element. Each test gets its own temp file from the field
 * initializer, deleted in Dispose, because xUnit creates a new instance for every test. No server
 * is needed, so the class stays outside the Graph collection.
 */
using System;
using System.IO;
using System.Xml;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace FacebookAction.Tests
{
    public class SettingsTests : IDisposable
    {
        private string m_file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(m_file);
        }

        private FacebookActionImpl SaveAndCreate(FacebookActionImpl action)
        {
            action.Save(m_file);
            ActionFactory factory = new ActionFactory();
            // Uses the factory's first supported type id, as ActionHost does, not the action's own
            // TypeId.
            return (FacebookActionImpl)factory.Create(factory.GetSupportedTypeId()[0], m_file);
        }

        private static FacebookActionImpl NewAction()
        {
            FacebookActionImpl action = new FacebookActionImpl();
            action.Name = "Photos";
            action.AccessToken = "secret-token-123";
            action.AlbumName = "Scans";
            action.AlbumId = "42";
            action.Folder = "/tmp/scans";
            return action;
        }

        [Fact]
        public void SavedActionLoadsBackWithTheTokenEncrypted()
        {
            FacebookActionImpl action = NewAction();

            FacebookActionImpl loaded = SaveAndCreate(action);

            Assert.Equal(action.Name, loaded.Name);
            Assert.Equal(action.Id, loaded.Id);
            Assert.Equal("secret-token-123", loaded.AccessToken);
            Assert.Equal("Scans", loaded.AlbumName);
            Assert.Equal("42", loaded.AlbumId);
            Assert.Equal("/tmp/scans", loaded.Folder);
            // Only checks that the literal token text is absent from the file; how the token is
            // encoded is left to the action.
            Assert.DoesNotContain("secret-token-123", File.ReadAllText(m_file));
        }

        [Fact]
        public void LoggedOutActionLoadsBackWithAnEmptyToken()
        {
            FacebookActionImpl action = NewAction();
            // After Logout the token is expected to load back as an empty string, not null, while
            // the album settings remain.
            action.Logout();

            FacebookActionImpl loaded = SaveAndCreate(action);

            Assert.Equal(string.Empty, loaded.AccessToken);
            Assert.Equal("Scans", loaded.AlbumName);
        }

        [Fact]
        public void FactoryRefusesAnotherTypeId()
        {
            NewAction().Save(m_file);
            ActionFactory factory = new ActionFactory();
            Guid other = Guid.NewGuid();

            Assert.False(factory.IsSupportedType(other));
            // Create is expected to return null rather than throw for a type id the factory does
            // not support, even when the file is valid.
            Assert.Null(factory.Create(other, m_file));
            Assert.True(factory.IsSupportedType(NewAction().TypeId));
        }

        [Fact]
        public void UnknownElementIsSkipped()
        {
            NewAction().Save(m_file);
            // Puts an unknown element with a child ahead of NAME; loading has to skip that whole
            // subtree and still read every known value.
            string xml = File.ReadAllText(m_file).Replace("<NAME>", "<EXTRA><INNER>1</INNER></EXTRA><NAME>");
            File.WriteAllText(m_file, xml);

            ActionFactory factory = new ActionFactory();
            FacebookActionImpl loaded = (FacebookActionImpl)factory.Create(factory.GetSupportedTypeId()[0], m_file);

            Assert.Equal("Photos", loaded.Name);
            Assert.Equal("secret-token-123", loaded.AccessToken);
            Assert.Equal("/tmp/scans", loaded.Folder);
        }

        [Fact]
        public void EmptySettingsElementEndsAtItsEndTag()
        {
            FacebookActionImpl action = new FacebookActionImpl();
            using (XmlReader reader = XmlReader.Create(new StringReader("<ACTIONS><FacebookAction></FacebookAction><NAME>Other</NAME></ACTIONS>")))
            {
                reader.ReadStartElement("ACTIONS");
                // ReadXml starts on an empty FacebookAction element and must stop past its end
                // tag, leaving the reader on the sibling NAME so a caller can go on, without
                // taking that sibling's Other as the action's Name.
                action.ReadXml(reader);

                Assert.Null(action.Name);
                Assert.Equal("NAME", reader.Name);
            }
        }
    }
}
