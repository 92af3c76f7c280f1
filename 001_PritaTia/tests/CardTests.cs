using System;
using System.Drawing;
using System.IO;
using PritaTia.NT;
using Xunit;

namespace PritaTia.Tests
{
    public class CardTests : TempDir
    {
        static PritaTiaCardModel Model(string size = "2")
        {
            PritaTiaCardModel m = new PritaTiaCardModel
            {
                Title = "PRITATIA", Subtitle = "NINJATRADER 8", Chip = "LONG", ChipTone = PritaTiaTone.Up,
                FooterLeft = "TICK 0.25", FooterRight = "BRIDGE", FooterDot = true, FooterTone = PritaTiaTone.Up
            };
            m.Rows.Add(new PritaTiaCardRow { Label = "ENTRY", Value = "5,000.25", Divider = true });
            m.Rows.Add(new PritaTiaCardRow { Label = "SIZE", Value = size, Suffix = "CONTRACTS" });
            return m;
        }

        [Fact]
        public void Measure_is_278_wide_by_default_and_wider_for_a_long_row()
        {
            PritaTiaCardLayout plain = PritaTiaCard.Measure(Model(), 1f);
            Assert.Equal(278f, plain.Width);
            Assert.False(plain.WidthExpanded);
            Assert.Equal(plain.Height, PritaTiaCard.MeasureHeight(Model()));

            PritaTiaCardLayout wide = PritaTiaCard.Measure(Model(new string('8', 60)), 1f);
            Assert.True(wide.WidthExpanded);
            Assert.Equal(wide.Rows[1].RowNeed, wide.Width);
        }

        [Theory]
        [InlineData(PritaTiaCardAnchor.TopLeft, 14f, 14f)]
        [InlineData(PritaTiaCardAnchor.TopRight, 708f, 14f)]
        [InlineData(PritaTiaCardAnchor.BottomRight, 708f, 386f)]
        [InlineData(PritaTiaCardAnchor.BottomLeft, 14f, 386f)]
        public void Place_anchors_the_card_at_its_corner(PritaTiaCardAnchor anchor, float x, float y)
        {
            PritaTiaPlacement p = PritaTiaCard.Place(1000f, 600f, 278f, 200f, 1f, anchor);
            Assert.Equal(new[] { x, y }, new[] { p.X, p.Y });
            Assert.True(p.Fits);
        }

        [Fact]
        public void Place_clamps_a_card_larger_than_the_viewport_to_the_top_left_floor()
        {
            PritaTiaPlacement p = PritaTiaCard.Place(400f, 200f, 556f, 400f, 2f, PritaTiaCardAnchor.BottomRight);
            Assert.Equal(new[] { 20f, 20f, 596f, 440f }, new[] { p.X, p.Y, p.RequiredW, p.RequiredH });
            Assert.False(p.Fits);
        }

        [Fact]
        public void RenderToFile_writes_a_png_of_the_measured_size_times_the_scale()
        {
            PritaTiaCardLayout l = PritaTiaCard.Measure(Model(), 1.5f);
            PritaTiaCard.RenderToFile(Model(), In("card.png"), 1.5f);
            byte[] head = new byte[8];
            using (FileStream f = File.OpenRead(In("card.png"))) f.Read(head, 0, 8);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, head);
            using (Image img = Image.FromFile(In("card.png")))
                Assert.Equal(new Size((int)Math.Ceiling(l.Width * 1.5f), (int)Math.Ceiling(l.Height * 1.5f)), img.Size);
        }

        [Fact]
        public void Signature_changes_when_a_row_changes()
        {
            Assert.Equal(Model().Signature(), Model().Signature());
            Assert.NotEqual(Model("2").Signature(), Model("3").Signature());
            PritaTiaCardModel toned = Model();
            toned.Rows[1].Tone = PritaTiaTone.Down;
            Assert.NotEqual(Model().Signature(), toned.Signature());
        }
    }
}
