/*
 * Scene singleton that indexes its inspector-assigned textures and audio clips by asset name and
 * hands its template materials to MatLib. It runs before scripts with the default order, so their
 * Awake code can use the lookups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak;

[DefaultExecutionOrder(-200)]
public class GameAssets : MonoBehaviour
{
	private readonly Dictionary<string, Texture2D> texMap = new Dictionary<string, Texture2D>();

	private readonly Dictionary<string, AudioClip> clipMap = new Dictionary<string, AudioClip>();

	public Texture2D[] textures;

	public AudioClip[] clips;

	[Header("Yazı tipleri")]
	public Font uiFont;

	public Font uiFontBold;

	public Font titleFont;

	[Header("Karakterler ve animasyonlar (Quaternius)")]
	public GameObject[] characterModels;

	public AnimationClip[] animClips;

	[Header("Şablon malzemeler")]
	public Material litMaterial;

	public Material litEmissiveMaterial;

	public Material cutoutMaterial;

	public Material glassMaterial;

	public static GameAssets Instance { get; private set; }

	private void Awake()
	{
		Instance = this;
		if (textures != null)
		{
			foreach (Texture2D texture in textures)
			{
				if (texture != null)
				{
					// On duplicate names the later array entry wins, and null entries are skipped.
					texMap[texture.name] = texture;
				}
			}
		}
		if (clips != null)
		{
			foreach (AudioClip clip in clips)
			{
				if (clip != null)
				{
					clipMap[clip.name] = clip;
				}
			}
		}
		// The lit and emissive templates replace MatLib's only when set, but cutout and glass are
		// copied even when null.
		if (litMaterial != null)
		{
			MatLib.BaseMaterial = litMaterial;
		}
		if (litEmissiveMaterial != null)
		{
			MatLib.EmissiveMaterial = litEmissiveMaterial;
		}
		MatLib.CutoutMaterial = cutoutMaterial;
		MatLib.GlassMaterial = glassMaterial;
	}

	public static Texture2D Tex(string name)
	{
		// Returns null before Awake has run or for an empty name, as well as for an unknown name.
		if (Instance == null || string.IsNullOrEmpty(name))
		{
			return null;
		}
		Instance.texMap.TryGetValue(name, out var value);
		return value;
	}

	public static AudioClip Clip(string name)
	{
		if (Instance == null || string.IsNullOrEmpty(name))
		{
			return null;
		}
		Instance.clipMap.TryGetValue(name, out var value);
		return value;
	}
}
