using System.Drawing;
using SharpDX.Direct2D1;
using D2DBitmap = SharpDX.Direct2D1.Bitmap;

namespace PritaTia.NT
{
    #region Tones and styles

    /// <summary>Semantic colour role for a value column.</summary>
    public enum PritaTiaTone
    {
        /// <summary>Neutral / emphasised white (values).</summary>
        Primary = 0,
        /// <summary>Same value as Primary, under the name BelvaRix uses.</summary>
        Neutral = Primary,
        /// <summary>Positive / long / in-range green.</summary>
        Up = 1,
        /// <summary>Negative / short / out-of-range red.</summary>
        Down = 2,
        /// <summary>Warning / active amber.</summary>
        Warn = 3,
    }

    /// <summary>One "label value suffix" row of the card body.</summary>
    public sealed class PritaTiaCardRow
    {
        /// <summary>Left-aligned label.</summary>
        public string Label;
        /// <summary>Right-aligned primary value, drawn in a mono face so digits align.</summary>
        public string Value;
        /// <summary>Optional tone for the value itself; default <see cref="PritaTiaTone.Primary"/>.</summary>
        public PritaTiaTone Tone;
        /// <summary>
        /// Optional small muted suffix drawn to the right of the value.
        /// Null or empty means no suffix.
        /// </summary>
        public string Suffix;
        /// <summary>Whether to draw a hairline under this row.</summary>
        public bool Divider;
    }

    /// <summary>
    /// The complete content of one key card. It carries strings and enums only.
    /// </summary>
    public sealed class PritaTiaCardModel
    {
        /// <summary>Title line.</summary>
        public string Title;
        /// <summary>Smaller line under the title.</summary>
        public string Subtitle;
        /// <summary>Direction pill text, eg "LONG"; null to omit.</summary>
        public string Chip;
        /// <summary>Colour of the direction pill.</summary>
        public PritaTiaTone ChipTone;
        /// <summary>Body rows in order.</summary>
        public System.Collections.Generic.List<PritaTiaCardRow> Rows =
            new System.Collections.Generic.List<PritaTiaCardRow>();
        /// <summary>Footer left text, null to omit.</summary>
        public string FooterLeft;
        /// <summary>Footer right text, null to omit.</summary>
        public string FooterRight;
        /// <summary>Colour of the status dot drawn beside the footer right value.</summary>
        public PritaTiaTone FooterTone;
        /// <summary>Whether to draw the status dot at all.</summary>
        public bool FooterDot;

        /// <summary>
        /// One string of everything the card draws, each text length-prefixed, so that any
        /// change of drawn content changes it. Used as the bitmap cache key.
        /// </summary>
        public string Signature()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            Sig(sb, Title); Sig(sb, Subtitle); Sig(sb, Chip); Sig(sb, (int)ChipTone);
            Sig(sb, FooterLeft); Sig(sb, FooterRight); Sig(sb, (int)FooterTone); Sig(sb, FooterDot ? 1 : 0);
            int n = Rows != null ? Rows.Count : 0;
            Sig(sb, n);
            for (int i = 0; i < n; i++)
            {
                PritaTiaCardRow r = Rows[i] ?? new PritaTiaCardRow();
                Sig(sb, r.Label); Sig(sb, r.Value); Sig(sb, r.Suffix); Sig(sb, (int)r.Tone); Sig(sb, r.Divider ? 1 : 0);
            }
            return sb.ToString();
        }

        static void Sig(System.Text.StringBuilder sb, string s)
        {
            // Null and empty draw alike, so both sign as an empty text.
            s = s ?? "";
            sb.Append(s.Length).Append(':').Append(s).Append('|');
        }

        static void Sig(System.Text.StringBuilder sb, int v)
        {
            sb.Append(v).Append('|');
        }
    }

    /// <summary>
    /// Geometry of a measured key card, so the reported size can never disagree
    /// with what the card actually draws.
    /// </summary>
    public sealed class PritaTiaCardLayout
    {
        /// <summary>Final card width in DIPs. Never below <see cref="PritaTiaCard.Width"/>.</summary>
        public float Width;
        /// <summary>
        /// The smallest width that keeps every piece of content clear of its
        /// neighbours.
        /// </summary>
        public float ContentMinWidth;
        /// <summary>Final card height in DIPs.</summary>
        public float Height;
        /// <summary>Height of the header block.</summary>
        public float HeaderH;
        /// <summary>Height of one body row.</summary>
        public float RowH;
        /// <summary>Height of the footer block.</summary>
        public float FooterH;
        /// <summary>Outer corner radius in DIPs.</summary>
        public float Radius;
        /// <summary>Horizontal inset in DIPs for header text, chip and body rows.</summary>
        public float PadX;
        /// <summary>Title text width in DIPs.</summary>
        public float TitleW;
        /// <summary>Subtitle text width in DIPs.</summary>
        public float SubtitleW;
        /// <summary>Chip width in DIPs; 0 when there is no chip.</summary>
        public float ChipW;
        /// <summary>Chip left edge in card DIPs.</summary>
        public float ChipX;
        /// <summary>Footer left text width in DIPs.</summary>
        public float FooterLeftW;
        /// <summary>Footer right text width in DIPs.</summary>
        public float FooterRightW;
        /// <summary>Top edge of the footer block in card DIPs.</summary>
        public float FooterTop;
        /// <summary>Horizontal position of the footer status dot in card DIPs.</summary>
        public float FooterDotX;
        /// <summary>Per-row geometry, index matching <see cref="PritaTiaCardModel.Rows"/>.</summary>
        public System.Collections.Generic.List<PritaTiaRowLayout> Rows =
            new System.Collections.Generic.List<PritaTiaRowLayout>();
        /// <summary>
        /// True when the card is wider than its 278 DIP base.
        /// </summary>
        public bool WidthExpanded;
    }

    /// <summary>Geometry of one body row, all in card DIPs (no scale applied).</summary>
    public sealed class PritaTiaRowLayout
    {
        /// <summary>Source row index in the model.</summary>
        public int Index;
        /// <summary>Label text; never null.</summary>
        public string Label;
        /// <summary>Value text; never null.</summary>
        public string Value;
        /// <summary>Suffix text; never null.</summary>
        public string Suffix;
        /// <summary>Row top edge in card DIPs.</summary>
        public float RowTop;
        /// <summary>Row bottom edge in card DIPs.</summary>
        public float RowBottom;
        /// <summary>
        /// Horizontal extent the row needs, pad-to-pad. The card widens to the
        /// largest of these.
        /// </summary>
        public float RowNeed;
        /// <summary>Label text width in DIPs.</summary>
        public float LabelW;
        /// <summary>Value text width in DIPs.</summary>
        public float ValueW;
        /// <summary>Suffix text width in DIPs; 0 when there is no suffix.</summary>
        public float SuffixW;
        /// <summary>Whether the row has a suffix at all.</summary>
        public bool HasSuffix;
        /// <summary>Label cell in card DIPs.</summary>
        public System.Drawing.RectangleF LabelBox;
        /// <summary>
        /// Value cell in card DIPs, right-aligned. Its left edge sits at or
        /// beyond the label clearance.
        /// </summary>
        public System.Drawing.RectangleF ValueBox;
        /// <summary>Suffix cell in card DIPs, right-aligned; empty when unused.</summary>
        public System.Drawing.RectangleF SuffixBox;
    }

    /// <summary>
    /// Where the key card sits inside a chart viewport, in device pixels.
    /// </summary>
    public struct PritaTiaPlacement
    {
        /// <summary>Card left edge in viewport device pixels.</summary>
        public float X;
        /// <summary>Card top edge in viewport device pixels.</summary>
        public float Y;
        /// <summary>True when the required width and height fit the viewport.</summary>
        public bool Fits;
        /// <summary>Viewport width in device pixels that would make the card
        /// fit fully on its own.</summary>
        public float RequiredW;
        /// <summary>Viewport height in device pixels that would make the card
        /// fit fully on its own.</summary>
        public float RequiredH;
    }

    #endregion

    /// <summary>
    /// Draws the on-chart key card.
    ///
    /// <see cref="RenderToFile"/> rasterises it to a PNG, and <see cref="Build"/>
    /// rasterises it to a <see cref="SharpDX.Direct2D1.Bitmap"/> so an indicator
    /// can draw it in OnRender. Both go through the same <see cref="Compose"/>
    /// code against a System.Drawing.Graphics.
    /// </summary>
    public static class PritaTiaCard
    {
        static readonly System.Drawing.Color BgTop       = System.Drawing.Color.FromArgb(252, 53, 58, 69);
        static readonly System.Drawing.Color BgBot       = System.Drawing.Color.FromArgb(252, 23, 26, 32);
        static readonly System.Drawing.Color BorderCol   = System.Drawing.Color.FromArgb(255, 94, 102, 117);
        static readonly System.Drawing.Color FgPrimary   = System.Drawing.Color.FromArgb(255, 245, 247, 251);
        static readonly System.Drawing.Color FgLabel     = System.Drawing.Color.FromArgb(255, 184, 192, 205);
        static readonly System.Drawing.Color FgMute      = System.Drawing.Color.FromArgb(255, 150, 159, 174);
        static readonly System.Drawing.Color UpCol       = System.Drawing.Color.FromArgb(255,  76, 224, 156);
        static readonly System.Drawing.Color DownCol     = System.Drawing.Color.FromArgb(255, 255, 124, 145);
        static readonly System.Drawing.Color WarnCol     = System.Drawing.Color.FromArgb(255, 255, 201,  79);
        static readonly System.Drawing.Color AccentA     = System.Drawing.Color.FromArgb(255, 230, 235, 243);
        static readonly System.Drawing.Color AccentB     = System.Drawing.Color.FromArgb(255, 138, 147, 164);
        static readonly System.Drawing.Color Hair        = System.Drawing.Color.FromArgb( 36, 230, 236, 246);
        static readonly System.Drawing.Color TagFill     = System.Drawing.Color.FromArgb(236,  18,  21,  26);
        const  float MarginDip    = 14f;   // outer chart clear space
        const  float FloorMarginDip = 10f; // minimum clear space to the viewport edge

        static System.Drawing.Color Tone(PritaTiaTone t)
        {
            switch (t)
            {
                case PritaTiaTone.Up:   return UpCol;
                case PritaTiaTone.Down: return DownCol;
                case PritaTiaTone.Warn: return WarnCol;
                default:              return FgPrimary;
            }
        }

        #region Geometry constants

        /// <summary>The base card width in DIPs.</summary>
        public const float Width = 278f;

        /// <summary>
        /// The narrowest width the card ever measures to, in DIPs. Equal to
        /// <see cref="Width"/>.
        /// </summary>
        public const float MinWidth = Width;

        const float MinHeaderH    = 44f;
        const float MinRowH       = 24f;
        const float MinFooterH    = 27f;
        const float PadX          = 15f;   // horizontal card inset
        const float Radius        = 11f;
        const float LabelValueGap = 10f;   // label..value gap within a row
        const float ValueSuffixGap = 7f;   // value..suffix gap within a row
        const float HeaderChipGap = 8f;    // title..chip gap
        const float FooterTextGap = 8f;
        const float FooterDotBlock= 12f;
        const float RowsTopPad    = 6f;
        const float RowsBottomPad = 7f;
        const float RowPadY       = 4.5f;
        const float HeaderBottomPad = 9f;
        const float FooterBottomPad = 8f;
        const float TitleY         = 8.5f;
        const float SubtitleX      = 0.5f;
        const float SubtitleY      = 25f;
        const float ChipTop        = 13.5f;
        const float ChipH          = 17f;
        const float ChipMinW       = 38f;
        const float ChipPadX       = 16f;
        const float LabelYInRow    = 6.5f;
        const float ValueYInRow    = -0.5f;
        const float SuffixYInRow   = 0.5f;
        const float FooterTextY    = 8.5f;
        #endregion

        #region Card text

        const string TagFont   = "Segoe UI Semibold";
        const float  TagFontSize = 8.8f;
        const float  TagPadX   = 7f;
        const float  TagPadY   = 3.2f;
        const float  TagRadius = 4f;
        #endregion

        #region Text formats

        /// <summary>
        /// Centred, non-wrapping, non-clipping typographic format.
        /// </summary>
        static StringFormat Center()
        {
            return new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip
            };
        }

        /// <summary>
        /// Right anchored: a text position handed to a RectangleF with this
        /// alignment names the right edge that text ends on, not its left.
        /// </summary>
        static StringFormat Right()
        {
            return new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip
            };
        }

        static readonly StringFormat CenterFmt = Center();
        static readonly StringFormat RightFmt = Right();

        /// <summary>
        /// Draws a left-anchored run of text; an empty string draws nothing.
        /// </summary>
        static void Text(System.Drawing.Graphics g, string s, Font f, System.Drawing.Brush b, float x, float y)
        {
            if (string.IsNullOrEmpty(s)) { return; }
            g.DrawString(s, f, b, x, y, System.Drawing.StringFormat.GenericTypographic);
        }

        #endregion

        #region Pure measurement

        /// <summary>
        /// Height of a card for <paramref name="m"/> at unit scale, in DIPs.
        /// </summary>
        public static float MeasureHeight(PritaTiaCardModel m)
        {
            return Measure(m, 1f).Height;

        }

        /// <summary>
        /// Full unscaled geometry for a model, measured on a small scratch
        /// bitmap; the longest measured content and the row count decide the size.
        /// </summary>
        public static PritaTiaCardLayout Measure(PritaTiaCardModel m, float scale)
        {
            // A scale that is zero, negative, NaN or infinite falls back to 1, so a bad caller
            // value still yields a usable layout. The negated comparison also catches NaN, because
            // every comparison with NaN is false.
            if (!(scale > 0f) || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }

            PritaTiaCardLayout L = new PritaTiaCardLayout();
            L.PadX = PadX;
            L.Radius = Radius;

            // A null model or a null row list measures as zero rows, so the card shrinks to
            // header, padding and footer. With the minimum block heights that is 44 + 6 + 7 + 27 =
            // 84 DIPs.
            int rows = m != null && m.Rows != null ? m.Rows.Count : 0;
            float hTitleH, hSubH, rLabelH, valH, fTextH;
            // The 2x2 bitmap exists only to obtain a Graphics to measure with. Its render settings
            // match those used for drawing, so measured widths agree with drawn widths.
            using (System.Drawing.Bitmap probe = new System.Drawing.Bitmap(
                2, 2, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (System.Drawing.Graphics pg = System.Drawing.Graphics.FromImage(probe))
            {
                pg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                pg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                pg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                pg.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                pg.ResetTransform();
                // These faces and sizes must stay identical to the ones DrawHeader, DrawChip,
                // DrawRows and DrawFooter create. If one side changes alone, the measured layout
                // and the drawn text will disagree.
                using (Font hTitle = FontOf(TagFont, 12.5f, System.Drawing.FontStyle.Bold))
                using (Font hSub   = FontOf("Segoe UI", 7.5f,  System.Drawing.FontStyle.Regular))
                using (Font hChip  = FontOf("Segoe UI", 7.5f,  System.Drawing.FontStyle.Bold))
                using (Font vLabel = FontOf("Segoe UI", 7.8f,  System.Drawing.FontStyle.Regular))
                using (Font vValue = FontOf("Consolas", 11.2f, System.Drawing.FontStyle.Bold))
                using (Font vSuffix= FontOf("Segoe UI", 7.8f,  System.Drawing.FontStyle.Regular))
                using (Font fText  = FontOf("Segoe UI", 7.4f,  System.Drawing.FontStyle.Regular))
                {
                    L.TitleW = Wide(pg, m != null ? m.Title : null, hTitle, scale);
                    L.SubtitleW = Wide(pg, m != null ? m.Subtitle : null, hSub, scale);
                    L.ChipW = Wide(pg, m != null ? m.Chip : null, hChip, scale);
                    L.FooterLeftW = Wide(pg, m != null ? m.FooterLeft : null, fText, scale);
                    L.FooterRightW = Wide(pg, m != null ? m.FooterRight : null, fText, scale);

                    hTitleH = LineH(pg, hTitle, scale);
                    hSubH = LineH(pg, hSub, scale);
                    rLabelH = LineH(pg, vLabel, scale);
                    valH = LineH(pg, vValue, scale);
                    fTextH = LineH(pg, fText, scale);

                    for (int i = 0; i < rows; i++)
                    {
                        // A null row measures as an empty row, and DrawRows substitutes an empty
                        // row the same way, so both passes see the same content.
                        PritaTiaCardRow src = m.Rows[i] ?? new PritaTiaCardRow();
                        PritaTiaRowLayout r = new PritaTiaRowLayout();
                        r.Index = i;
                        r.Label = src.Label ?? "";
                        r.Value = src.Value ?? "";
                        r.Suffix = src.Suffix ?? "";
                        r.HasSuffix = !string.IsNullOrEmpty(r.Suffix);

                        r.LabelW = Wide(pg, r.Label, vLabel, scale);
                        r.ValueW = Wide(pg, r.Value, vValue, scale);
                        r.SuffixW = r.HasSuffix ? Wide(pg, r.Suffix, vSuffix, scale) : 0f;

                        // The horizontal extent this row needs to draw clean:
                        // pad to pad, label, gap, value and optional suffix.
                        r.RowNeed = PadX + r.LabelW + LabelValueGap + r.ValueW
                                    + (r.HasSuffix ? ValueSuffixGap + r.SuffixW : 0f) + PadX;
                        L.Rows.Add(r);
                    }
                }
            }

            // Drawn chip width: measured text plus padding, never below the minimum.
            float chipDrawn = L.ChipW > 0f ? System.Math.Max(ChipMinW, L.ChipW + ChipPadX) : 0f;

            // Card width: the largest horizontal extent any content needs.
            // The header runs title left to chip right in one row.
            float width = Width;
            // Example: title 200 and chip 46 give 15 + 200 + 8 + 46 = 269. Adding the right pad
            // gives 284 DIPs, which exceeds the base, so the card expands.
            float headRight = PadX + System.Math.Max(L.TitleW,
                SubtitleX + L.SubtitleW);
            if (chipDrawn > 0f)
            {
                headRight += HeaderChipGap + chipDrawn;
            }
            width = System.Math.Max(width, headRight + PadX);
            for (int k = 0; k < L.Rows.Count; k++)
            {
                width = System.Math.Max(width, L.Rows[k].RowNeed);
            }
            // When there is a right footer text, the width must hold left text, gap, optional dot
            // block and right text between the pads. Otherwise only the left text and the pads
            // count.
            width = System.Math.Max(width,
                L.FooterRightW > 0f
                    ? PadX + L.FooterLeftW + FooterTextGap
                          + (m != null && m.FooterDot ? FooterDotBlock : 0f)
                          + L.FooterRightW + PadX
                    : PadX + L.FooterLeftW + PadX);

            L.Width = width;
            L.ContentMinWidth = width;
            // The 0.01 tolerance keeps float rounding from reporting a base-width card as
            // expanded.
            L.WidthExpanded = width > Width + 0.01f;

            // A row is tall enough for the mono value plus 4.5 DIPs above and below, and never
            // less than 24 DIPs.
            L.RowH = System.Math.Max(MinRowH, valH + RowPadY * 2f);
            L.HeaderH = System.Math.Max(MinHeaderH,
                System.Math.Max(System.Math.Max(TitleY + hTitleH, SubtitleY + hSubH),
                                ChipTop + ChipH) + HeaderBottomPad);
            L.FooterH = System.Math.Max(MinFooterH, FooterTextY + fTextH + FooterBottomPad);
            // Example with three rows at 24 and minimum header and footer: 44 + 6 + 72 + 7 + 27 =
            // 156 DIPs.
            L.Height = L.HeaderH + RowsTopPad + (rows * L.RowH) + RowsBottomPad + L.FooterH;

            // The chip is right anchored at the card's right pad.
            L.ChipW = chipDrawn;
            // The chip position is computed from the final width, so a card that widened for a
            // long row still keeps its chip flush with the right pad.
            L.ChipX = chipDrawn > 0f ? L.Width - PadX - chipDrawn : 0f;
            L.FooterTop = L.Height - L.FooterH;
            // The status dot sits 10 DIPs to the left of the right footer text's left edge.
            L.FooterDotX = L.FooterRightW > 0f
                ? L.Width - PadX - L.FooterRightW - 10f
                : 0f;

            // Per-row cell rectangles, all in card DIPs.
            float y = L.HeaderH + RowsTopPad;
            for (int i = 0; i < L.Rows.Count; i++)
            {
                PritaTiaRowLayout r = L.Rows[i];
                r.RowTop = y;
                r.RowBottom = y + L.RowH;

                // The suffix is anchored at the right pad, and the value ends a fixed gap before
                // the suffix. Without a suffix, the value ends at the right pad itself.
                float rightPad = L.Width - PadX;
                float valueRight = rightPad;
                if (r.HasSuffix)
                {
                    r.SuffixBox = new System.Drawing.RectangleF(rightPad - r.SuffixW, y + SuffixYInRow,
                                                 r.SuffixW, L.RowH);
                    valueRight = rightPad - r.SuffixW - ValueSuffixGap;
                }

                // The value cell runs from the label clearance to the value's
                // right edge, never inverted.
                float valueLeft = PadX + r.LabelW + LabelValueGap;
                // The clamp keeps the value box width at zero or above, so the right-aligned draw
                // never receives a negative rectangle.
                if (valueLeft > valueRight) { valueLeft = valueRight; }
                // Value and suffix boxes span the full row height, and RightFmt centres their text
                // vertically within it. The small Y offsets then nudge the baselines.
                r.ValueBox = new System.Drawing.RectangleF(valueLeft, y + ValueYInRow,
                                            valueRight - valueLeft, L.RowH);
                r.LabelBox = new System.Drawing.RectangleF(PadX, y + LabelYInRow, r.LabelW, rLabelH);
                y += L.RowH;
            }

            return L;
        }
        #endregion

        #region Placement and viewport requirement

        /// <summary>
        /// Places a card of <paramref name="cardWpx"/> * <paramref name="cardHpx"/>
        /// device pixels in a viewport of <paramref name="viewportWpx"/> *
        /// <paramref name="viewportHpx"/> device pixels, with
        /// <paramref name="devPerDip"/> device pixels per chart DIP.
        ///
        /// The card is anchored at the given corner and then kept inside the
        /// viewport. The required viewport size is reported, and Fits tells
        /// whether the viewport holds it.
        /// </summary>
        public static PritaTiaPlacement Place(float viewportWpx, float viewportHpx,
                                            float cardWpx, float cardHpx,
                                            float devPerDip,
                                            PritaTiaCardAnchor anchor)
        {
            // Scales at or below 0.05 device pixels per DIP, and NaN or infinite scales, are
            // treated as 1. This prevents margins from collapsing to zero or becoming undefined.
            if (!(devPerDip > 0.05f) || float.IsNaN(devPerDip) || float.IsInfinity(devPerDip))
            {
                devPerDip = 1f;
            }

            PritaTiaPlacement p;
            p.X = 0f;
            p.Y = 0f;
            p.RequiredW = 0f;
            p.RequiredH = 0f;
            p.Fits = false;

            // Corner anchoring uses the 14 DIP margin. Clamping afterwards uses the 10 DIP floor,
            // so a card pushed to a viewport edge can sit closer than its anchored position.
            float margin = MarginDip * devPerDip;
            float floorM = FloorMarginDip * devPerDip;
            float x, y;
            switch (anchor)
            {
                case PritaTiaCardAnchor.TopLeft:
                    x = margin;
                    y = margin;
                    break;
                case PritaTiaCardAnchor.TopRight:
                    x = viewportWpx - cardWpx - margin;
                    y = margin;
                    break;
                case PritaTiaCardAnchor.BottomRight:
                    x = viewportWpx - cardWpx - margin;
                    y = viewportHpx - cardHpx - margin;
                    break;
                // BottomLeft and any value outside the named anchors both take this branch.
                default:
                    x = margin;
                    y = viewportHpx - cardHpx - margin;
                    break;
            }
            // Order matters here. The far-edge clamps run first and the near-edge floor last, so
            // when the card is larger than the viewport the floor wins. Example: viewport 300,
            // card 400, floor 10 gives x = 300 - 400 - 5 = -105, which becomes 10. The card then
            // overflows right and bottom, never left or top.
            if (y + cardHpx > viewportHpx - floorM * 0.5f)
            {
                y = viewportHpx - cardHpx - floorM * 0.5f;
            }
            if (y < floorM) { y = floorM; }
            if (x + cardWpx > viewportWpx - floorM * 0.5f)
            {
                x = viewportWpx - cardWpx - floorM * 0.5f;
            }
            if (x < floorM) { x = floorM; }

            p.X = x;
            p.Y = y;
            // The required size counts the full floor on both sides. Example: a 400x200 card at
            // 1.5 device pixels per DIP needs 430x230.
            p.RequiredW = cardWpx + 2f * floorM;
            p.RequiredH = cardHpx + 2f * floorM;
            // The 0.01 tolerance stops float rounding from reporting an exact fit as a miss.
            p.Fits = p.RequiredW <= viewportWpx + 0.01f && p.RequiredH <= viewportHpx + 0.01f;
            return p;
        }
        /// <summary>
        /// The viewport width and height in DIPs that fit the card unclipped,
        /// with the floor margin inside every edge.
        /// </summary>
        public static System.Drawing.SizeF RequiredViewportDip(PritaTiaCardModel m,
                                                              float scale,
                                                              float devPerDip)
        {
            if (!(scale > 0f) || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            if (!(devPerDip > 0.05f) || float.IsNaN(devPerDip) || float.IsInfinity(devPerDip))
            {
                devPerDip = 1f;
            }
            // This measures with the same model and scale that Build uses, so the requirement
            // matches the bitmap that will be drawn.
            PritaTiaCardLayout L = Measure(m, scale);
            float margin = FloorMarginDip * devPerDip;
            return new System.Drawing.SizeF(
                (L.Width * scale + 2f * margin) / devPerDip,
                (L.Height * scale + 2f * margin) / devPerDip);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Renders the card scaled by <paramref name="scale"/> into a Direct2D
        /// bitmap. <paramref name="width"/> / <paramref name="height"/> receive
        /// the unscaled card size in DIPs.
        /// </summary>
        public static D2DBitmap Build(RenderTarget rt, PritaTiaCardModel m,
                                      float scale,
                                      out float width, out float height)
        {
            // Layout is in unscaled DIPs. Only the pixel size and the transform below apply the
            // scale.
            PritaTiaCardLayout L = Measure(m, scale);
            width = L.Width;
            height = L.Height;

            // Pixel sizes round up so no scaled content is cut off, and never fall below 2.
            // Example: 278 DIPs at scale 1.5 gives 417 pixels.
            int pw = System.Math.Max(2, (int)System.Math.Ceiling(width * scale));
            int ph = System.Math.Max(2, (int)System.Math.Ceiling(height * scale));

            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(pw, ph,
                       System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.Clear(System.Drawing.Color.Transparent);

                    // The scale is applied as a transform so Compose can work entirely in DIPs.
                    // Fonts built in World units scale along with it.
                    g.ScaleTransform(scale, scale);
                    Compose(g, m, L);
                }

                // GDI+ 32bpp PArgb stores pixels as premultiplied B, G, R, A bytes. That is
                // exactly what B8G8R8A8_UNorm with premultiplied alpha expects, so the bits pass
                // through without conversion.
                System.Drawing.Imaging.BitmapData bd = bmp.LockBits(
                    new System.Drawing.Rectangle(0, 0, pw, ph),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                try
                {
                    BitmapProperties props = new BitmapProperties(
                        new SharpDX.Direct2D1.PixelFormat(
                            SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                            SharpDX.Direct2D1.AlphaMode.Premultiplied));
                    // The buffer length is stride times rows, because a GDI+ row can be padded
                    // beyond pw * 4 bytes.
                    return new D2DBitmap(rt, new SharpDX.Size2(pw, ph),
                                        new SharpDX.DataPointer(bd.Scan0,
                                                                bd.Stride * ph),
                                        bd.Stride, props);
                }
                finally
                {
                    // The bits are unlocked in finally, after the Direct2D bitmap has been created
                    // from them, so a failed bitmap creation still releases the lock.
                    bmp.UnlockBits(bd);
                }
            }
        }

        /// <summary>
        /// Builds a direction tag bitmap: a rounded tag with an accent-coloured
        /// edge and centred accent-coloured text, as one Direct2D bitmap.
        /// Returns null when there is nothing to draw.
        /// </summary>
        public static D2DBitmap BuildTag(RenderTarget rt, string text,
                                         System.Drawing.Color accent,
                                         float scale,
                                         out float width, out float height)
        {
            width = 0f;
            height = 0f;
            // A missing render target or empty text returns null with both sizes at zero.
            if (rt == null || string.IsNullOrEmpty(text)) { return null; }
            if (!(scale > 0f) || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            // The scale is clamped to the range 0.5 to 6 to bound the bitmap size whatever the
            // caller passes.
            if (scale < 0.5f) { scale = 0.5f; }
            else if (scale > 6f) { scale = 6f; }

            float textW, textH;
            using (System.Drawing.Bitmap probe = new System.Drawing.Bitmap(
                2, 2, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (System.Drawing.Graphics pg = System.Drawing.Graphics.FromImage(probe))
            using (System.Drawing.Font f = FontOf(TagFont, TagFontSize,
                                                  System.Drawing.FontStyle.Bold))
            {
                textW = Wide(pg, text, f, scale);
                textH = LineH(pg, f, scale);
            }

            // The tag is 14 DIPs wider than its text, which is 7 DIPs on each side.
            float w = textW + 2f * TagPadX;
            float h = textH + 2f * TagPadY;     // ink + padding top and bottom
            // This also rejects NaN sizes, because the negated comparison is true for them.
            if (!(w > 1f) || !(h > 1f)) { return null; }
            width = w;
            height = h;

            int pw = System.Math.Max(2, (int)System.Math.Ceiling(w * scale));
            int ph = System.Math.Max(2, (int)System.Math.Ceiling(h * scale));

            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(pw, ph,
                       System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.Clear(System.Drawing.Color.Transparent);
                    g.ScaleTransform(scale, scale);

                    // The path is inset half a DIP so the 1 DIP edge stroke lands inside the
                    // bitmap instead of being half clipped.
                    using (System.Drawing.Drawing2D.GraphicsPath tagPath =
                               Rounded(0.5f, 0.5f, w - 1f, h - 1f, TagRadius))
                    {
                        using (System.Drawing.SolidBrush tagFill =
                                   new System.Drawing.SolidBrush(TagFill))
                        {
                            g.FillPath(tagFill, tagPath);
                        }
                        using (System.Drawing.Pen tagEdge =
                                   new System.Drawing.Pen(
                                       System.Drawing.Color.FromArgb(170, accent), 1f))
                        {
                            g.DrawPath(tagEdge, tagPath);
                        }
                    }
                    using (System.Drawing.Font bold = FontOf(TagFont, TagFontSize,
                                                             System.Drawing.FontStyle.Bold))
                    using (System.Drawing.SolidBrush br =
                               new System.Drawing.SolidBrush(accent))
                    {
                        // Text is centred in the full tag rectangle, so it needs no offsets of its
                        // own.
                        g.DrawString(text, bold, br,
                                     new System.Drawing.RectangleF(0f, 0f, w, h),
                                     CenterFmt);
                    }
                }

                System.Drawing.Imaging.BitmapData bd = bmp.LockBits(
                    new System.Drawing.Rectangle(0, 0, pw, ph),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                try
                {
                    BitmapProperties props = new BitmapProperties(
                        new SharpDX.Direct2D1.PixelFormat(
                            SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                            SharpDX.Direct2D1.AlphaMode.Premultiplied));
                    return new D2DBitmap(rt, new SharpDX.Size2(pw, ph),
                                        new SharpDX.DataPointer(bd.Scan0,
                                                                bd.Stride * ph),
                                        bd.Stride, props);
                }
                finally
                {
                    bmp.UnlockBits(bd);
                }
            }
        }

        /// <summary>Writes the card as a PNG at <paramref name="scale"/>.</summary>
        public static void RenderToFile(PritaTiaCardModel m, string path, float scale)
        {
            // PNG output uses the same measure, size rounding and Compose as Build, so the file
            // matches the on-chart bitmap.
            PritaTiaCardLayout L = Measure(m, scale);
            float w = L.Width, h = L.Height;
            int pw = System.Math.Max(2, (int)System.Math.Ceiling(w * scale));
            int ph = System.Math.Max(2, (int)System.Math.Ceiling(h * scale));
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(pw, ph,
                       System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.Clear(System.Drawing.Color.Transparent);
                    g.ScaleTransform(scale, scale);
                    Compose(g, m, L);
                }
                // The file is written in the bitmap's 32bpp ARGB format, so transparent areas stay
                // transparent in the PNG.
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        #endregion
                #region Composition

        /// <summary>
        /// All drawing against a System.Drawing.Graphics, in DIPs, transparent
        /// background. The caller applies any scale transform beforehand.
        /// </summary>
        static void Compose(System.Drawing.Graphics g, PritaTiaCardModel m,
                            PritaTiaCardLayout L)
        {
            float w = L.Width;
            float h = L.Height;
            // The outer fill is drawn first, without a clip. The overlay gradients and the accent
            // bar are then clipped to the rounded shape so they do not spill past its corners.
            using (System.Drawing.Drawing2D.GraphicsPath card = Rounded(0f, 0f, w, h, L.Radius))
            {
                // Vertical gradient fill.
                using (System.Drawing.Drawing2D.LinearGradientBrush fill =
                           new System.Drawing.Drawing2D.LinearGradientBrush(
                               new PointF(0f, 0f), new PointF(0f, h),
                               BgTop, BgBot))
                {
                    g.FillPath(fill, card);
                }

                // Getting g.Clip returns a new Region holding the caller's clip. It is restored
                // and then disposed here.
                System.Drawing.Region oldClip = g.Clip;
                g.SetClip(card);
                using (System.Drawing.Drawing2D.LinearGradientBrush gloss =
                           new System.Drawing.Drawing2D.LinearGradientBrush(
                               new PointF(0f, 0f), new PointF(0f, h),
                               System.Drawing.Color.FromArgb(26, 255, 255, 255),
                               System.Drawing.Color.FromArgb(0, 255, 255, 255)))
                {
                    gloss.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend(3)
                    {
                        Colors = new[] {
                            System.Drawing.Color.FromArgb(26, 255, 255, 255),
                            System.Drawing.Color.FromArgb(8, 255, 255, 255),
                            System.Drawing.Color.FromArgb(0, 255, 255, 255) },
                        Positions = new[] { 0f, 0.4f, 1f }
                    };
                    // The gloss fades from 26 alpha at the top to 8 alpha at 40 percent of the
                    // height, and to nothing at the bottom.
                    g.FillRectangle(gloss, 0f, 0f, w, h);
                }
                using (System.Drawing.Drawing2D.LinearGradientBrush vHi =
                           new System.Drawing.Drawing2D.LinearGradientBrush(
                               new PointF(0f, 0f), new PointF(0f, h),
                               System.Drawing.Color.FromArgb(22, 255, 255, 255),
                               System.Drawing.Color.FromArgb(30, 0, 0, 0)))
                {
                    g.FillRectangle(vHi, 0f, 0f, w, h);
                }
                using (System.Drawing.Drawing2D.LinearGradientBrush bar =
                           new System.Drawing.Drawing2D.LinearGradientBrush(
                               new PointF(0f, 0f), new PointF(w, 0f),
                               AccentA, AccentB))
                {
                    // A 2.2 DIP accent bar runs across the top edge and fades horizontally from
                    // AccentA to AccentB.
                    g.FillRectangle(bar, 0f, 0f, w, 2.2f);
                }
                g.Clip = oldClip;
                oldClip.Dispose();

                // The border is stroked after the clip is restored so the full line width shows.
                using (System.Drawing.Pen edge = new System.Drawing.Pen(BorderCol, 1f))
                {
                    g.DrawPath(edge, card);
                }
            }

            // Header, rows and footer draw after the background so their text sits on top.
            DrawHeader(g, m, L);
            DrawRows(g, m, L);
            DrawFooter(g, m, L);
        }

        static void DrawHeader(System.Drawing.Graphics g, PritaTiaCardModel m,
                               PritaTiaCardLayout L)
        {
            float w = L.Width;

            using (Font titleF = FontOf(TagFont, 12.5f, System.Drawing.FontStyle.Bold))
            using (Font subF = FontOf("Segoe UI", 7.5f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.SolidBrush hi = new System.Drawing.SolidBrush(FgPrimary))
            using (System.Drawing.SolidBrush muteB = new System.Drawing.SolidBrush(FgMute))
            {
                // Text skips null or empty strings, so an absent title or subtitle draws nothing.
                Text(g, m.Title, titleF, hi, PadX, TitleY);
                Text(g, m.Subtitle, subF, muteB, PadX + SubtitleX, SubtitleY);
            }

            // ChipW holds the drawn chip width after Measure, and it is 0 when there is no chip
            // text.
            if (L.ChipW > 0f)
            {
                DrawChip(g, m.Chip, m.ChipTone, L);
            }

            // Rule under the header.
            using (System.Drawing.Pen rule = new System.Drawing.Pen(Hair, 1f))
            {
                g.DrawLine(rule, PadX, L.HeaderH, w - PadX, L.HeaderH);
            }
        }

        /// <summary>
        /// The direction chip: a tone-coloured pill with its text centred.
        /// </summary>
        static void DrawChip(System.Drawing.Graphics g, string text, PritaTiaTone tone,
                             PritaTiaCardLayout L)
        {
            System.Drawing.Color c = Tone(tone);
            using (Font chipF = FontOf("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold))
            {
                float cw = L.ChipW;
                float cx = L.ChipX;
                float cy = ChipTop;
                float ch = ChipH;
                using (System.Drawing.Drawing2D.GraphicsPath pill =
                           Rounded(cx, cy, cw, ch, ch / 2f))
                {
                    using (System.Drawing.SolidBrush fill =
                               new System.Drawing.SolidBrush(
                                   System.Drawing.Color.FromArgb(46, c)))
                    {
                        g.FillPath(fill, pill);
                    }
                    using (System.Drawing.Pen edge =
                               new System.Drawing.Pen(
                                   System.Drawing.Color.FromArgb(150, c), 1f))
                    {
                        g.DrawPath(edge, pill);
                    }
                }
                using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(c))
                {
                    g.DrawString(text, chipF, br,
                                 new System.Drawing.RectangleF(cx, cy - 0.5f, cw, ch), CenterFmt);
                }
            }
        }

        /// <summary>
        /// The body rows: the label left-anchored, the value right-anchored
        /// (mono, tone), and an optional muted suffix right-anchored at the
        /// row right pad.
        /// </summary>
        static void DrawRows(System.Drawing.Graphics g, PritaTiaCardModel m,
                             PritaTiaCardLayout L)
        {
            // Drawing is skipped when the model's rows no longer match the measured layout, for
            // example if the list changed after Measure. This prevents indexing past either list.
            if (m.Rows == null) { return; }
            if (L.Rows.Count != m.Rows.Count) { return; }

            using (Font labelF = FontOf("Segoe UI", 7.8f, System.Drawing.FontStyle.Regular))
            using (Font valueF = FontOf("Consolas", 11.2f, System.Drawing.FontStyle.Bold))
            using (Font suffF = FontOf("Segoe UI", 7.8f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.SolidBrush labB = new System.Drawing.SolidBrush(FgLabel))
            using (System.Drawing.SolidBrush suffB = new System.Drawing.SolidBrush(FgMute))
            using (System.Drawing.Pen divider = new System.Drawing.Pen(Hair, 1f))
            {
                float w = L.Width;
                for (int i = 0; i < L.Rows.Count; i++)
                {
                    PritaTiaRowLayout lr = L.Rows[i];
                    PritaTiaCardRow src = m.Rows[i] ?? new PritaTiaCardRow();

                    Text(g, lr.Label, labelF, labB, PadX, lr.RowTop + LabelYInRow);

                    using (System.Drawing.SolidBrush valB =
                               new System.Drawing.SolidBrush(Tone(src.Tone)))
                    {
                        if (lr.HasSuffix)
                        {
                            // The suffix is drawn before the value. Both are right aligned in
                            // their own precomputed boxes.
                            g.DrawString(lr.Suffix, suffF, suffB, lr.SuffixBox, RightFmt);
                        }
                        g.DrawString(lr.Value, valueF, valB, lr.ValueBox, RightFmt);
                    }

                    if (src.Divider)
                    {
                        // The divider is drawn 1 DIP above the row bottom so it stays inside its
                        // own row.
                        g.DrawLine(divider,
                            PadX, lr.RowBottom - 1f, w - PadX, lr.RowBottom - 1f);
                    }
                }
            }
        }

        /// <summary>
        /// The footer: a hairline, a muted left text, and a right text with an
        /// optional tone-coloured status dot beside it.
        /// </summary>
        static void DrawFooter(System.Drawing.Graphics g, PritaTiaCardModel m,
                               PritaTiaCardLayout L)
        {
            float w = L.Width;
            float fy = L.FooterTop;

            using (System.Drawing.Pen hair = new System.Drawing.Pen(Hair, 1f))
            {
                g.DrawLine(hair, PadX, fy, w - PadX, fy);
            }

            using (Font fText = FontOf("Segoe UI", 7.4f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.SolidBrush muteB = new System.Drawing.SolidBrush(FgMute))
            {
                Text(g, m.FooterLeft, fText, muteB, PadX, fy + FooterTextY);
                if (L.FooterRightW > 0f)
                {
                    System.Drawing.Color toneC = Tone(m.FooterTone);
                    using (System.Drawing.SolidBrush rightB =
                               new System.Drawing.SolidBrush(m.FooterDot ? toneC : FgMute))
                    {
                        // The right text box is widened by one DIP on each side.
                        float rightW = L.FooterRightW;
                        float rightX = w - PadX - rightW;
                        g.DrawString(m.FooterRight, fText, rightB,
                                     new System.Drawing.RectangleF(rightX - 1f, fy + FooterTextY,
                                                    rightW + 2f, MarginDip), RightFmt);
                        if (m.FooterDot)
                        {
                            using (System.Drawing.SolidBrush dot =
                                       new System.Drawing.SolidBrush(toneC))
                            {
                                // The 5 DIP dot at 11.5 DIPs below the footer top lines up with
                                // the footer text line.
                                g.FillEllipse(dot,
                                    L.FooterDotX, fy + 11.5f,
                                    5f, 5f);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Unlike Wide, this overload applies no NaN or negative guard.
        /// </summary>
        static float Measure(System.Drawing.Graphics g, string s, Font f)
        {
            if (string.IsNullOrEmpty(s)) { return 0f; }
            return g.MeasureString(s, f, int.MaxValue,
                                   System.Drawing.StringFormat.GenericTypographic).Width;
        }

        /// <summary>
        /// Advance width of the string, or 0 when it is empty or not measurable.
        /// </summary>
        static float Wide(System.Drawing.Graphics g, string s, Font f, float scale)
        {
            if (f == null || string.IsNullOrEmpty(s)) { return 0f; }
            float w = g.MeasureString(s, f, int.MaxValue,
                                      System.Drawing.StringFormat.GenericTypographic).Width;
            // A NaN, infinite or negative measurement reads as 0, so a bad font metric cannot
            // poison the card width.
            if (float.IsNaN(w) || float.IsInfinity(w) || w < 0f) { return 0f; }
            return w;
        }

        /// <summary>Single line height, same caveats as Wide.</summary>
        static float LineH(System.Drawing.Graphics g, Font f, float scale)
        {
            if (f == null) { return 0f; }
            // "Ahg" covers a capital, an ascender and a descender, so the height spans the full
            // line.
            float h = g.MeasureString("Ahg", f, int.MaxValue,
                                      System.Drawing.StringFormat.GenericTypographic).Height;
            if (float.IsNaN(h) || float.IsInfinity(h) || h < 0f) { return 0f; }
            return h;
        }

        static Font FontOf(string family, float size, System.Drawing.FontStyle style)
        {
            try
            {
                // World units make the font size a DIP measure under the Graphics transform,
                // rather than points tied to screen DPI.
                return new Font(family, size, style, System.Drawing.GraphicsUnit.World);
            }
            catch
            {
                // A family that cannot be created falls back to Segoe UI at the same size and
                // style.
                return new Font("Segoe UI", size, style,
                                System.Drawing.GraphicsUnit.World);
            }
        }

        static System.Drawing.Drawing2D.GraphicsPath Rounded(float x, float y,
                                                             float w, float h,
                                                             float r)
        {
            // The corner diameter is capped at the smaller side, so arcs never overlap on a short
            // or narrow box.
            float d = System.Math.Min(r * 2f, System.Math.Min(w, h));
            System.Drawing.Drawing2D.GraphicsPath p =
                new System.Drawing.Drawing2D.GraphicsPath();
            p.AddArc(x, y, d, d, 180f, 90f);
            p.AddArc(x + w - d, y, d, d, 270f, 90f);
            p.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
            p.AddArc(x, y + h - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }
        #endregion
    }
}
