// Stand-in for the Godot engine's C# API: the resources of the 2D/UI side — Theme, style boxes,
// fonts (placeholders measuring text by a plain estimate), TextServer enums, Image (real pixels)
// and textures.
namespace Godot;

/// <summary>Named colors, constants, font sizes, fonts, icons and style boxes per control type.</summary>
public partial class Theme : Resource {
	private readonly Dictionary<(string, string), Color> _colors = new();
	private readonly Dictionary<(string, string), int> _constants = new();
	private readonly Dictionary<(string, string), int> _fontSizes = new();
	private readonly Dictionary<(string, string), Font> _fonts = new();
	private readonly Dictionary<(string, string), Texture2D> _icons = new();
	private readonly Dictionary<(string, string), StyleBox> _styleboxes = new();

	public enum DataType { Color, Constant, Font, FontSize, Icon, Stylebox }

	public Font? DefaultFont { get; set; }
	public int DefaultFontSize { get; set; } = -1;
	public float DefaultBaseScale { get; set; }

	public void SetColor(StringName name, StringName themeType, Color color) => _colors[(name, themeType)] = color;
	/// <summary>
	/// A pair that was never set falls back to DefaultColor below, so "font_color" gives light
	/// gray; Godot's Theme.GetColor gives a plain default black Color for any pair it does not
	/// hold.
	/// </summary>
	public Color GetColor(StringName name, StringName themeType) => _colors.TryGetValue((name, themeType), out var v) ? v : DefaultColor(name);
	public bool HasColor(StringName name, StringName themeType) => _colors.ContainsKey((name, themeType));
	public void ClearColor(StringName name, StringName themeType) => _colors.Remove((name, themeType));

	public void SetConstant(StringName name, StringName themeType, int constant) => _constants[(name, themeType)] = constant;
	/// <summary>
	/// A pair that was never set falls back to DefaultConstant, so "separation" gives 4; Godot's
	/// Theme.GetConstant gives 0 for any pair it does not hold.
	/// </summary>
	public int GetConstant(StringName name, StringName themeType) => _constants.TryGetValue((name, themeType), out var v) ? v : DefaultConstant(name);
	public bool HasConstant(StringName name, StringName themeType) => _constants.ContainsKey((name, themeType));
	public void ClearConstant(StringName name, StringName themeType) => _constants.Remove((name, themeType));

	public void SetFontSize(StringName name, StringName themeType, int fontSize) => _fontSizes[(name, themeType)] = fontSize;
	public int GetFontSize(StringName name, StringName themeType) => _fontSizes.TryGetValue((name, themeType), out var v) ? v : DefaultFontSize > 0 ? DefaultFontSize : FallbackFontSize;
	public bool HasFontSize(StringName name, StringName themeType) => _fontSizes.ContainsKey((name, themeType));

	public void SetFont(StringName name, StringName themeType, Font font) => _fonts[(name, themeType)] = font;
	public Font GetFont(StringName name, StringName themeType) => _fonts.TryGetValue((name, themeType), out var v) ? v : DefaultFont ?? FallbackFont;
	public bool HasFont(StringName name, StringName themeType) => _fonts.ContainsKey((name, themeType));

	public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _icons[(name, themeType)] = texture;
	public Texture2D GetIcon(StringName name, StringName themeType) => _icons.TryGetValue((name, themeType), out var v) ? v : FallbackIcon;
	public bool HasIcon(StringName name, StringName themeType) => _icons.ContainsKey((name, themeType));

	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(name, themeType)] = texture;
	public StyleBox GetStylebox(StringName name, StringName themeType) => _styleboxes.TryGetValue((name, themeType), out var v) ? v : FallbackStylebox;
	public bool HasStylebox(StringName name, StringName themeType) => _styleboxes.ContainsKey((name, themeType));
	public void ClearStylebox(StringName name, StringName themeType) => _styleboxes.Remove((name, themeType));

	public bool HasDefaultFont() => DefaultFont is not null;
	public bool HasDefaultFontSize() => DefaultFontSize > 0;
	public void Clear() { _colors.Clear(); _constants.Clear(); _fontSizes.Clear(); _fonts.Clear(); _icons.Clear(); _styleboxes.Clear(); }

	// What the engine's default theme gives when nothing else does.

	internal const int FallbackFontSize = 16;
	internal static readonly Font FallbackFont = new SystemFont();
	internal static readonly Texture2D FallbackIcon = new ImageTexture();
	internal static readonly StyleBox FallbackStylebox = new StyleBoxEmpty();

	internal static Color DefaultColor(string name) => name switch {
		"font_color" or "font_hover_color" or "font_focus_color" => new Color(0.875f, 0.875f, 0.875f),
		"font_pressed_color" or "font_hover_pressed_color" => Colors.White,
		"font_disabled_color" => new Color(0.875f, 0.875f, 0.875f, 0.5f),
		"font_placeholder_color" => new Color(0.875f, 0.875f, 0.875f, 0.6f),
		"default_color" => Colors.White,
		"font_outline_color" or "font_shadow_color" => new Color(0, 0, 0, 0),
		"caret_color" => new Color(0.95f, 0.95f, 0.95f),
		_ => new Color(0, 0, 0, 1),
	};

	internal static int DefaultConstant(string name) => name switch {
		"separation" or "h_separation" or "v_separation" => 4,
		"line_spacing" or "line_separation" => 3,
		"minimum_character_width" => 4,
		"caret_width" => 1,
		"icon_max_width" or "outline_size" or "shadow_outline_size" => 0,
		"arrow_margin" => 4,
		_ => 0,
	};
}

/// <summary>How a control's box is drawn; its content margins pad the control's content.</summary>
public partial class StyleBox : Resource {
	public float ContentMarginLeft { get; set; } = -1f;
	public float ContentMarginTop { get; set; } = -1f;
	public float ContentMarginRight { get; set; } = -1f;
	public float ContentMarginBottom { get; set; } = -1f;

	public void SetContentMargin(Side margin, float offset) {
		switch (margin) {
			case Side.Left: ContentMarginLeft = offset; break;
			case Side.Top: ContentMarginTop = offset; break;
			case Side.Right: ContentMarginRight = offset; break;
			default: ContentMarginBottom = offset; break;
		}
	}

	public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;

	public float GetContentMargin(Side margin) => margin switch {
		Side.Left => ContentMarginLeft,
		Side.Top => ContentMarginTop,
		Side.Right => ContentMarginRight,
		_ => ContentMarginBottom,
	};

	/// <summary>The content margin if set (not negative), else the style's own margin for that side.</summary>
	public float GetMargin(Side margin) {
		float m = GetContentMargin(margin);
		return m >= 0 ? m : StyleMargin(margin);
	}

	private protected virtual float StyleMargin(Side side) => 0f;

	public Vector2 GetMinimumSize() => new(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom));
	public Vector2 GetOffset() => new(GetMargin(Side.Left), GetMargin(Side.Top));
}

public partial class StyleBoxEmpty : StyleBox { }

/// <summary>A flat box with borders and rounded corners.</summary>
public partial class StyleBoxFlat : StyleBox {
	public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
	public bool DrawCenter { get; set; } = true;
	public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
	public bool BorderBlend { get; set; }
	public int BorderWidthLeft { get; set; }
	public int BorderWidthTop { get; set; }
	public int BorderWidthRight { get; set; }
	public int BorderWidthBottom { get; set; }
	public int CornerRadiusTopLeft { get; set; }
	public int CornerRadiusTopRight { get; set; }
	public int CornerRadiusBottomRight { get; set; }
	public int CornerRadiusBottomLeft { get; set; }
	public int CornerDetail { get; set; } = 8;
	public float ExpandMarginLeft { get; set; }
	public float ExpandMarginTop { get; set; }
	public float ExpandMarginRight { get; set; }
	public float ExpandMarginBottom { get; set; }
	public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
	public int ShadowSize { get; set; }
	public Vector2 ShadowOffset { get; set; }
	public bool AntiAliasing { get; set; } = true;
	public float AntiAliasingSize { get; set; } = 1f;
	public Vector2 Skew { get; set; }

	public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
	public int GetBorderWidthMin() => Math.Min(Math.Min(BorderWidthLeft, BorderWidthTop), Math.Min(BorderWidthRight, BorderWidthBottom));
	public void SetBorderWidth(Side margin, int width) {
		switch (margin) {
			case Side.Left: BorderWidthLeft = width; break;
			case Side.Top: BorderWidthTop = width; break;
			case Side.Right: BorderWidthRight = width; break;
			default: BorderWidthBottom = width; break;
		}
	}
	public int GetBorderWidth(Side margin) => margin switch { Side.Left => BorderWidthLeft, Side.Top => BorderWidthTop, Side.Right => BorderWidthRight, _ => BorderWidthBottom };
	public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
	public void SetCornerRadius(Corner corner, int radius) {
		switch (corner) {
			case Corner.TopLeft: CornerRadiusTopLeft = radius; break;
			case Corner.TopRight: CornerRadiusTopRight = radius; break;
			case Corner.BottomRight: CornerRadiusBottomRight = radius; break;
			default: CornerRadiusBottomLeft = radius; break;
		}
	}
	public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;

	private protected override float StyleMargin(Side side) => GetBorderWidth(side);
}

/// <summary>A box drawn from a texture stretched around its texture margins.</summary>
public partial class StyleBoxTexture : StyleBox {
	public enum AxisStretchMode { Stretch, Tile, TileFit }

	public Texture2D? Texture { get; set; }
	public float TextureMarginLeft { get; set; }
	public float TextureMarginTop { get; set; }
	public float TextureMarginRight { get; set; }
	public float TextureMarginBottom { get; set; }
	public float ExpandMarginLeft { get; set; }
	public float ExpandMarginTop { get; set; }
	public float ExpandMarginRight { get; set; }
	public float ExpandMarginBottom { get; set; }
	public AxisStretchMode AxisStretchHorizontal { get; set; }
	public AxisStretchMode AxisStretchVertical { get; set; }
	public Rect2 RegionRect { get; set; }
	public Color ModulateColor { get; set; } = Colors.White;
	public bool DrawCenter { get; set; } = true;

	public void SetTextureMarginAll(float size) => TextureMarginLeft = TextureMarginTop = TextureMarginRight = TextureMarginBottom = size;
	public void SetTextureMargin(Side margin, float size) {
		switch (margin) {
			case Side.Left: TextureMarginLeft = size; break;
			case Side.Top: TextureMarginTop = size; break;
			case Side.Right: TextureMarginRight = size; break;
			default: TextureMarginBottom = size; break;
		}
	}
	public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;

	private protected override float StyleMargin(Side side) => side switch {
		Side.Left => TextureMarginLeft,
		Side.Top => TextureMarginTop,
		Side.Right => TextureMarginRight,
		_ => TextureMarginBottom,
	};
}

/// <summary>A line drawn across the box.</summary>
public partial class StyleBoxLine : StyleBox {
	public Color Color { get; set; } = new(0, 0, 0);
	public float GrowBegin { get; set; } = 1f;
	public float GrowEnd { get; set; } = 1f;
	public int Thickness { get; set; } = 1;
	public bool Vertical { get; set; }
}

/// <summary>The text server's enums.</summary>
public partial class TextServer : RefCounted {
	public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
	public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
	public enum Direction { Auto, Ltr, Rtl, Inherited }
	public enum Orientation { Horizontal, Vertical }
	public enum VisibleCharactersBehavior { CharsBeforeShaping, CharsAfterShaping, GlyphsAuto, GlyphsLtr, GlyphsRtl }
	public enum StructuredTextParser { Default, Uri, File, Email, List, GDScript, Custom }

	[Flags]
	public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, SkipLastLine = 16, SkipLastLineWithVisibleChars = 32, DoNotSkipSingleLine = 64 }

	[Flags]
	public enum LineBreakFlag : long { None = 0, Mandatory = 1, WordBound = 2, GraphemeBound = 4, Adaptive = 8, TrimEdgeSpaces = 16 }
}

/// <summary>A placeholder font: no glyphs; text is measured by a plain estimate per character.</summary>
public partial class Font : Resource {
	public Godot.Collections.Array<Font> Fallbacks { get; set; } = new();

	internal static float CharWidth(int fontSize) => fontSize * 0.55f;
	internal static float LineHeight(int fontSize) => MathF.Ceiling(fontSize * 1.4375f);

	internal static Vector2 Estimate(string text, int fontSize) => new(MathF.Ceiling((text ?? string.Empty).Length * CharWidth(fontSize)), LineHeight(fontSize));

	public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
		TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) {
		// No glyphs are shaped, and every argument except the text, size, alignment and width is
		// ignored, unlike Godot; "Hello" at size 16 measures 5 × 8.8 = 44 wide and ceil(16 ×
		// 1.4375) = 23 high.
		var size = Estimate(text, fontSize);
		if (alignment == HorizontalAlignment.Fill && width > 0) size.X = width;
		return size;
	}

	public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1,
		TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
		TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) {
		// Lines break only at newline characters and brkFlags is ignored, so a positive width only
		// caps the reported width and never wraps text; Godot wraps lines that run past the given
		// width.
		var lines = (text ?? string.Empty).Split('\n');
		if (maxLines > 0 && lines.Length > maxLines) lines = lines.Take(maxLines).ToArray();
		float w = lines.Max(l => Estimate(l, fontSize).X);
		return new Vector2(width > 0 ? Math.Min(w, width) : w, lines.Length * LineHeight(fontSize));
	}

	public float GetHeight(int fontSize = 16) => LineHeight(fontSize);
	/// <summary>
	/// Ascent and descent are fixed shares of the estimated line height, not the font's own metrics
	/// as in Godot: size 16 gives a height of 23, an ascent of round(17.25) = 17 and a descent of
	/// 6.
	/// </summary>
	public float GetAscent(int fontSize = 16) => MathF.Round(LineHeight(fontSize) * 0.75f);
	public float GetDescent(int fontSize = 16) => LineHeight(fontSize) - GetAscent(fontSize);
}

public partial class FontFile : Font {
	public byte[] Data { get; set; } = System.Array.Empty<byte>();
}

public partial class SystemFont : Font {
	public string[] FontNames { get; set; } = System.Array.Empty<string>();
}

public partial class FontVariation : Font {
	public Font? BaseFont { get; set; }
}

/// <summary>An image in memory: real pixels, read and written as colors.</summary>
public partial class Image : Resource {
	public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8, Rgba4444, Rgb565, Rf, Rgf, Rgbf, Rgbaf, Rh, Rgh, Rgbh, Rgbah }
	public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

	private int _width, _height;
	private Format _format = Format.Rgba8;
	private Color[] _pixels = System.Array.Empty<Color>();

	public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) {
		var image = new Image();
		image.SetData(width, height, useMipmaps, format, null);
		return image;
	}

	public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data) {
		var image = new Image();
		image.SetData(width, height, useMipmaps, format, data);
		return image;
	}

	/// <summary>
	/// useMipmaps is ignored and no mipmap levels are built or expected in data, unlike Godot,
	/// where mipmaps add to the size the data must have.
	/// </summary>
	public void SetData(int width, int height, bool useMipmaps, Format format, byte[]? data) {
		if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width), "Image size can't be negative.");
		_width = width;
		_height = height;
		_format = format;
		_pixels = new Color[width * height];
		if (data is null) return;
		int bpp = BytesPerPixel(format);
		// Formats outside the six 8-bit layouts in BytesPerPixel, such as Rgba4444, Rgb565 and the
		// float and half formats, are not decoded and every pixel keeps the default color, whereas
		// Godot keeps their bytes.
		if (bpp == 0) return;
		if (data.Length < width * height * bpp) throw new ArgumentException($"Expected Image data size of {width}x{height}x{bpp} = {width * height * bpp} bytes, got {data.Length}.");
		for (int i = 0; i < _pixels.Length; i++) {
			int o = i * bpp;
			_pixels[i] = format switch {
				Format.L8 => new Color(data[o] / 255f, data[o] / 255f, data[o] / 255f),
				Format.La8 => new Color(data[o] / 255f, data[o] / 255f, data[o] / 255f, data[o + 1] / 255f),
				Format.R8 => new Color(data[o] / 255f, 0, 0),
				Format.Rg8 => new Color(data[o] / 255f, data[o + 1] / 255f, 0),
				Format.Rgb8 => new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f),
				_ => new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f),
			};
		}
	}

	private static int BytesPerPixel(Format format) => format switch {
		Format.L8 or Format.R8 => 1,
		Format.La8 or Format.Rg8 => 2,
		Format.Rgb8 => 3,
		Format.Rgba8 => 4,
		_ => 0,
	};

	/// <summary>The pixels as bytes in the image's 8-bit format (Rgba8 for the others).</summary>
	public byte[] GetData() {
		int bpp = BytesPerPixel(_format);
		if (bpp == 0) bpp = 4;
		var data = new byte[_pixels.Length * bpp];
		for (int i = 0; i < _pixels.Length; i++) {
			var c = _pixels[i];
			byte r = To8(c.R), g = To8(c.G), b = To8(c.B), a = To8(c.A);
			int o = i * bpp;
			switch (bpp) {
				case 1: data[o] = r; break;
				case 2: data[o] = r; data[o + 1] = _format == Format.La8 ? a : g; break;
				case 3: data[o] = r; data[o + 1] = g; data[o + 2] = b; break;
				default: data[o] = r; data[o + 1] = g; data[o + 2] = b; data[o + 3] = a; break;
			}
		}
		return data;
	}

	private static byte To8(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

	public int GetWidth() => _width;
	public int GetHeight() => _height;
	public Vector2I GetSize() => new(_width, _height);
	public Format GetFormat() => _format;

	public void Fill(Color color) => System.Array.Fill(_pixels, color);

	public void SetPixel(int x, int y, Color color) {
		// Coordinates outside the image throw here; Godot's SetPixel and GetPixel report an error
		// and return instead, with GetPixel giving a default color.
		if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) throw new ArgumentOutOfRangeException(nameof(x), $"({x}, {y}) is outside the {_width}x{_height} image.");
		_pixels[y * _width + x] = color;
	}

	public Color GetPixel(int x, int y) {
		if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) throw new ArgumentOutOfRangeException(nameof(x), $"({x}, {y}) is outside the {_width}x{_height} image.");
		return _pixels[y * _width + x];
	}


	/// <summary>Resamples to the new size (nearest for Nearest, bilinear for the others).</summary>
	public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear) {
		// A non-positive size throws here, where Godot reports an error and leaves the image as it
		// was.
		if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Image size must be positive.");
		var result = new Color[width * height];
		for (int y = 0; y < height; y++) {
			for (int x = 0; x < width; x++) {
				float sx = _width == 0 ? 0 : ((x + 0.5f) * _width / width) - 0.5f;
				float sy = _height == 0 ? 0 : ((y + 0.5f) * _height / height) - 0.5f;
				result[y * width + x] = _pixels.Length == 0 ? default
					: interpolation == Interpolation.Nearest ? Sample((int)MathF.Round(sx), (int)MathF.Round(sy))
					: Bilinear(sx, sy);
			}
		}
		_pixels = result;
		_width = width;
		_height = height;
	}

	private Color Sample(int x, int y) => _pixels[Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1)];

	private Color Bilinear(float x, float y) {
		int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
		float fx = x - x0, fy = y - y0;
		var top = Sample(x0, y0).Lerp(Sample(x0 + 1, y0), fx);
		var bottom = Sample(x0, y0 + 1).Lerp(Sample(x0 + 1, y0 + 1), fx);
		return top.Lerp(bottom, fy);
	}

	public override Resource Duplicate(bool subresources = false) {
		var copy = (Image)base.Duplicate(subresources);
		copy._pixels = (Color[])_pixels.Clone();
		return copy;
	}
}

/// <summary>Base of textures.</summary>
public partial class Texture : Resource { }

/// <summary>A 2D texture. A bare one (as loaded for missing art) has no size; its image is one blank pixel.</summary>
public partial class Texture2D : Texture {
	public virtual int GetWidth() => 0;
	public virtual int GetHeight() => 0;
	public Vector2 GetSize() => new(GetWidth(), GetHeight());
	public virtual Image GetImage() => Image.CreateEmpty(Math.Max(1, GetWidth()), Math.Max(1, GetHeight()), false, Image.Format.Rgba8);
}

/// <summary>A texture made from an Image in memory.</summary>
public partial class ImageTexture : Texture2D {
	private Image? _image;

	public static ImageTexture CreateFromImage(Image image) {
		var texture = new ImageTexture();
		texture.SetImage(image);
		return texture;
	}

	public void SetImage(Image image) => _image = (Image)image.Duplicate();
	/// <summary>
	/// Any image is accepted here, while Godot's Update fails with an error when the new image's
	/// size or format differs from the texture's current ones.
	/// </summary>
	public void Update(Image image) => SetImage(image);
	public Image.Format GetFormat() => _image?.GetFormat() ?? Image.Format.Rgba8;
	public override int GetWidth() => _image?.GetWidth() ?? 0;
	public override int GetHeight() => _image?.GetHeight() ?? 0;
	public override Image GetImage() => _image is null ? base.GetImage() : (Image)_image.Duplicate();
}
