/*
 * Builds and caches one round icon sprite per spell id. For calls FindArt to look for game art in
 * the Art table; if it finds some, Compose draws that art over a coloured disc on the GPU. If no
 * art is found or drawing it throws, For draws a rune glyph over a similar disc pixel by pixel on
 * the CPU. ColourOf supplies the disc colour for both paths, and Square separately builds one
 * shared rounded-square sprite.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using UnityEngine;
namespace GaldrMagic.UI;

internal static class SpellIcons
{
	private const int Size = 128;

	/// <summary>
	/// Disc colour per spell id; ColourOf supplies a fallback for ids missing here.
	/// </summary>
	private static readonly Dictionary<string, Color> Colours = new Dictionary<string, Color>
	{
		{
			"fireball",
			new Color(1f, 0.45f, 0.1f)
		},
		{
			"frost",
			new Color(0.45f, 0.8f, 1f)
		},
		{
			"heal",
			new Color(1f, 0.85f, 0.35f)
		},
		{
			"light",
			new Color(0.7f, 0.25f, 1f)
		},
		{
			"shield",
			new Color(0.35f, 0.6f, 1f)
		},
		{
			"poison",
			new Color(0.6f, 0.9f, 0.2f)
		},
		{
			"recall",
			new Color(1f, 0.5f, 0.12f)
		},
		{
			"root",
			new Color(0.3f, 0.85f, 0.25f)
		},
		{
			"lightning",
			new Color(1f, 0.2f, 0.12f)
		},
		{
			"block",
			new Color(0.65f, 0.65f, 0.7f)
		},
		{
			"dragon",
			new Color(0.55f, 0.88f, 1f)
		},
		{
			"manaray",
			new Color(1f, 0.38f, 0.85f)
		},
		{
			"blight",
			new Color(0.45f, 0.85f, 0.25f)
		}
	};

	/// <summary>
	/// Keyed by spell id and holds whichever sprite For produced, composed art or rune glyph, so
	/// each id is built once while its sprite lives.
	/// </summary>
	private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

	/// <summary>
	/// Ordered art sources per spell as "kind:name", where kind "se" is a status effect, "item" an
	/// item and any other kind a piece; FindArt takes the first one that resolves. Every entry must
	/// contain a colon, or the Substring calls in FindArt throw.
	/// </summary>
	private static readonly Dictionary<string, string[]> Art = new Dictionary<string, string[]>
	{
		{
			"fireball",
			new string[2] { "se:Burning", "item:StaffFireball" }
		},
		{
			"frost",
			new string[2] { "se:Frost", "item:StaffIceShards" }
		},
		{
			"heal",
			new string[2] { "item:MeadHealthMedium", "se:Potion_health_medium" }
		},
		{
			"light",
			new string[1] { "item:Demister" }
		},
		{
			"shield",
			new string[2] { "se:Staff_shield", "item:StaffShield" }
		},
		{
			"poison",
			new string[2] { "se:Poison", "item:MeadPoisonResist" }
		},
		{
			"recall",
			new string[2] { "piece:portal_wood", "piece:portal" }
		},
		{
			"root",
			new string[2] { "item:StaffGreenRoots", "item:Root" }
		},
		{
			"lightning",
			new string[2] { "se:Lightning", "item:StaffLightning" }
		},
		{
			"dragon",
			new string[2] { "item:TrophyDragonQueen", "item:DragonTear" }
		},
		{
			"manaray",
			new string[2] { "item:TrophyGoblinKing", "item:GoblinTotem" }
		},
		{
			"blight",
			new string[2] { "item:TrophyBonemass", "item:Ooze" }
		},
		{
			"block",
			new string[2] { "item:ShieldBronzeBuckler", "item:ShieldWood" }
		}
	};

	/// <summary>
	/// Built lazily by Square and reused afterwards.
	/// </summary>
	private static Sprite _square;

	public static Color ColourOf(string id)
	{
		// A null id or an id missing from Colours gets the fixed colour (0.7, 0.4, 1).
		return (id == null || !Colours.TryGetValue(id, out var colour)) ? new Color(0.7f, 0.4f, 1f) : colour;
	}

	public static Sprite For(string id)
	{
		if (id == null)
		{
			return null;
		}
		// Unity's overloaded == treats a destroyed sprite as null, so a cached sprite that was
		// destroyed is rebuilt rather than returned.
		if (Cache.TryGetValue(id, out var cached) && cached != null)
		{
			return cached;
		}
		string from;
		Sprite art = FindArt(id, out from);
		if (art != null)
		{
			Sprite composed = null;
			// A failure while composing is only logged, and control falls through to the rune
			// glyph so the spell still gets an icon.
			try
			{
				composed = Compose(id, art);
			}
			catch (Exception ex)
			{
				Log.Warning($"Icon for {id}: drawing {from} over the disc failed ({ex.Message}); using the rune glyph");
			}
			if (composed != null)
			{
				Log.Debug("Icon for " + id + ": " + from);
				Cache[id] = composed;
				return composed;
			}
		}
		// "block" always uses Rune.Algiz (the Shield rune's glyph); other ids use their spell's glyph,
		// and ids unknown to Spells use Rune.Kenaz (Fireball's).
		Rune glyph = ((!(id == "block")) ? ((Spells.Get(id)?.Glyph) ?? Rune.Kenaz) : Rune.Algiz);
		Color color = ColourOf(id);
		// Read as one blend weight per pixel in row-major order, with 128 × 128 = 16384 entries to
		// match the pixel array.
		float[] ink = Glyphs.Rasterize(glyph, Size, 0.05f, 0.14f);
		Color32[] pixels = new Color32[Size * Size];
		for (int row = 0; row < Size; row++)
		{
			for (int col = 0; col < Size; col++)
			{
				// Pixel centres are mapped to -0.5..0.5 and then doubled, so dist is 0 at the
				// centre and 1 at the edge of the inscribed circle; for col 0 and row 64 that
				// gives dx ≈ -0.496, dy ≈ 0.004 and dist ≈ 0.992.
				float dx = (col + 0.5f) / Size - 0.5f;
				float dy = (row + 0.5f) / Size - 0.5f;
				float dist = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
				// (0.98 - dist) × 64 gives full opacity up to dist ≈ 0.964 and none from 0.98, a
				// soft edge about one pixel wide; the corners (dist ≈ 1.41) stay transparent.
				float alpha = Mathf.Clamp01((0.98f - dist) * Size * 0.5f);
				// The rim highlight peaks at dist 0.9 and fades to zero 1/14 ≈ 0.071 either side,
				// covering a band from about 0.83 to 0.97.
				float rim = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.9f) * 14f);
				Color disc = Color.Lerp(color * 0.55f, color * 0.12f, Mathf.Clamp01(dist)) + color * rim * 0.6f;
				float t = ink[row * Size + col];
				// Ink pulls the disc toward a pale tint, the spell colour mixed 75% toward white.
				Color pixel = Color.Lerp(disc, Color.Lerp(color, Color.white, 0.75f), t);
				pixel.a = alpha;
				pixels[row * Size + col] = pixel;
			}
		}
		Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
		{
			name = "dgm_icon_" + id,
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		texture.SetPixels32(pixels);
		// Apply keeps the texture readable and builds mipmaps so the icon stays smooth when shown
		// small.
		texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
		Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
		sprite.name = texture.name;
		Cache[id] = sprite;
		return sprite;
	}

	private static Sprite FindArt(string id, out string from)
	{
		from = null;
		// Ids without an Art entry return null, which sends For to the glyph.
		if (!Art.TryGetValue(id, out var sources))
		{
			return null;
		}
		foreach (string source in sources)
		{
			int colon = source.IndexOf(':');
			string kind = source.Substring(0, colon);
			string name = source.Substring(colon + 1);
			Sprite sprite = null;
			if (kind == "se")
			{
				// The lookup tries ObjectDB by the name's stable hash first, then scans every
				// loaded StatusEffect asset for an exact name match.
				StatusEffect statusEffect = ((ObjectDB.instance != null) ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null);
				if (statusEffect == null)
				{
					StatusEffect[] effects = Resources.FindObjectsOfTypeAll<StatusEffect>();
					foreach (StatusEffect effect in effects)
					{
						if (effect.name == name)
						{
							statusEffect = effect;
							break;
						}
					}
				}
				sprite = ((statusEffect == null) ? null : statusEffect.m_icon);
			}
			else
			{
				GameObject gameObject = GaldrMagic.Tools.Prefabs.Find(name);
				if (kind == "item")
				{
					ItemDrop itemDrop = ((gameObject != null) ? gameObject.GetComponent<ItemDrop>() : null);
					// Uses the item's first icon and only if the icon array is non-empty.
					sprite = ((itemDrop != null && itemDrop.m_itemData.m_shared.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length != 0) ? itemDrop.m_itemData.m_shared.m_icons[0] : null);
				}
				else
				{
					Piece piece = ((gameObject != null) ? gameObject.GetComponent<Piece>() : null);
					sprite = ((piece != null) ? piece.m_icon : null);
				}
			}
			// A sprite is accepted only with a texture, because Compose draws from art.texture.
			if (sprite != null && sprite.texture != null)
			{
				from = source;
				return sprite;
			}
		}
		return null;
	}

	private static Sprite Compose(string id, Sprite art)
	{
		Color color = ColourOf(id);
		// A throwaway disc texture that is only drawn from and is destroyed in the finally block.
		Texture2D disc = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false)
		{
			wrapMode = TextureWrapMode.Clamp
		};
		Color32[] pixels = new Color32[Size * Size];
		for (int row = 0; row < Size; row++)
		{
			for (int col = 0; col < Size; col++)
			{
				float dx = (col + 0.5f) / Size - 0.5f;
				float dy = (row + 0.5f) / Size - 0.5f;
				float dist = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
				float alpha = Mathf.Clamp01((0.98f - dist) * Size * 0.5f);
				float rim = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.9f) * 14f);
				// Compared with the glyph disc in For, this disc has a darker centre (0.45 against
				// 0.55) and a stronger rim (0.7 against 0.6).
				Color pixel = Color.Lerp(color * 0.45f, color * 0.1f, Mathf.Clamp01(dist)) + color * rim * 0.7f;
				pixel.a = alpha;
				pixels[row * Size + col] = pixel;
			}
		}
		disc.SetPixels32(pixels);
		disc.Apply(updateMipmaps: false, makeNoLongerReadable: false);
		RenderTexture temporary = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
		// The previously active render target is saved so the finally block can restore it, even
		// if drawing throws.
		RenderTexture active = RenderTexture.active;
		Texture2D result = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
		{
			name = "dgm_icon_" + id,
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		try
		{
			// ReadPixels below reads from the active render texture, so the temporary texture must
			// be active while drawing and reading.
			RenderTexture.active = temporary;
			GL.Clear(clearDepth: true, clearColor: true, new Color(0f, 0f, 0f, 0f));
			GL.PushMatrix();
			// With top = 0, drawing rects are measured from the top-left corner in pixels.
			GL.LoadPixelMatrix(0f, Size, Size, 0f);
			Graphics.DrawTexture(new Rect(0f, 0f, Size, Size), disc);
			Texture texture = art.texture;
			Rect textureRect = art.textureRect;
			// Converts the sprite's rect inside a possibly larger atlas into 0..1 UVs; for
			// example, x = 64 on a 256-wide texture gives 0.25.
			Rect sourceRect = new Rect(textureRect.x / texture.width, textureRect.y / texture.height, textureRect.width / texture.width, textureRect.height / texture.height);
			// 16.64 is 13% of 128, so the art is drawn as a 94.72-pixel square centred on the
			// disc.
			float inset = 16.64f;
			// Every spell's art is drawn with a half-grey tint except "light", which gets its own
			// tint.
			Color tint = ((id == "light") ? new Color(0.42f, 0.18f, 0.75f, 0.5f) : new Color(0.5f, 0.5f, 0.5f, 0.5f));
			Graphics.DrawTexture(new Rect(inset, inset, Size - 2f * inset, Size - 2f * inset), texture, sourceRect, 0, 0, 0, 0, tint);
			GL.PopMatrix();
			result.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
			result.Apply(updateMipmaps: true, makeNoLongerReadable: false);
		}
		catch
		{
			// The half-made result goes too; For falls back to the glyph.
			UnityEngine.Object.Destroy(result);
			throw;
		}
		finally
		{
			// Restoring the active target and releasing the temporary texture happen whether or
			// not drawing succeeded.
			RenderTexture.active = active;
			RenderTexture.ReleaseTemporary(temporary);
			UnityEngine.Object.Destroy(disc);
		}
		Sprite sprite = Sprite.Create(result, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
		sprite.name = result.name;
		return sprite;
	}

	public static Sprite Square()
	{
		if (_square != null)
		{
			return _square;
		}
		// A 64 × 64 white square with rounded corners, where only alpha varies.
		Color32[] pixels = new Color32[4096];
		for (int row = 0; row < 64; row++)
		{
			for (int col = 0; col < 64; col++)
			{
				// The distance is measured from the central 44-pixel core, so alpha = 10 - dist
				// makes the corner radius about 10 pixels; col 63 gives dx = 31.5 - 22 = 9.5 and
				// an alpha of about half.
				float dx = Mathf.Max(0f, Mathf.Abs(col + 0.5f - 32f) - 22f);
				float dy = Mathf.Max(0f, Mathf.Abs(row + 0.5f - 32f) - 22f);
				float dist = Mathf.Sqrt(dx * dx + dy * dy);
				pixels[row * 64 + col] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)Mathf.RoundToInt(Mathf.Clamp01(10f - dist) * 255f));
			}
		}
		Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false)
		{
			name = "dgm_square",
			wrapMode = TextureWrapMode.Clamp
		};
		texture.SetPixels32(pixels);
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
		// The 12-pixel border on every side lets the sprite be 9-sliced without stretching its
		// corners.
		_square = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(12f, 12f, 12f, 12f));
		return _square;
	}
}
