/*
 * Renders templates whose <object.Property> placeholders are filled from an object, or from a
 * dictionary whose keys name the placeholder prefix. The tests cover rendering, the whole message
 * failing on a misspelt property, template validity and refusal of an empty template.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Implementation.Events;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventTextComposerTests
    {
        [Fact]
        public void TemplateIsRenderedWithTheObjectsProperties()
        {
            var composer = new EventTextComposer();

            // <object.Name> becomes "nightly" and <object.Size> becomes "1024", giving "Job
            // nightly moved 1024 blocks".
            var text = composer.ComposeText("Job <object.Name> moved <object.Size> blocks", new Sample { Name = "nightly", Size = 1024 });

            Assert.Equal("Job nightly moved 1024 blocks", text);
        }

        [Fact]
        public void MisspeltPropertyFailsTheWholeMessage()
        {
            var composer = new EventTextComposer();
            string message;

            // The "object" key supplies the placeholder prefix. Sample has no Nmae property, so
            // composing fails. The returned message still starts with the raw template and adds a
            // note to consult support.
            var composed = composer.TryComposeText("Job <object.Nmae>", new Dictionary<string, object> { { "object", new Sample { Name = "nightly" } } }, out message);

            Assert.False(composed);
            Assert.StartsWith("Job <object.Nmae>", message);
            Assert.Contains("consult support", message);
        }

        [Fact]
        public void BrokenTemplateIsReportedAndEmptyTemplateRefused()
        {
            var composer = new EventTextComposer();

            Assert.False(composer.IsTemplateValid("Job <object.Name"));
            Assert.True(composer.IsTemplateValid("Job <object.Name>"));
            // An empty template throws ArgumentException instead of rendering to an empty string.
            Assert.Throws<ArgumentException>(() => composer.ComposeText(string.Empty, new Sample()));
        }

        public class Sample
        {
            public string Name { get; set; }

            public int Size { get; set; }
        }
    }
}
