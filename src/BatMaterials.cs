/*
 * Builds the bat's materials by copying native ones found at runtime. Create scans loaded
 * materials for the toon and outline shaders and returns configured copies as [body, outline].
 * CreateTrail builds a transparent particle material, and Tint writes four darkening shades. Float
 * properties go through Set, which skips any the shader lacks. Both creators throw
 * InvalidOperationException when what they need is missing, and every returned material is a new
 * instance.
 */
using System;
using UnityEngine;

namespace BonkTogether;

// Discover freshly loaded native materials by shader/property; do not hardcode stale instance IDs.
internal static class BatMaterials
{
	// Transparent URP particle shader discovered by its maintained shader name and property names.
	// It never writes depth and uses the static white texture.
	public static Material CreateTrail()
	{
		var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
		if (!shader || !shader.isSupported)
			throw new InvalidOperationException("The game's URP particle shader is unavailable for the optional trail; disable SwingTrail and check the game version");
		var material = new Material(shader)
		{
			name = "Bonk Together faint ribbon", renderQueue = 3000
		};
		material.SetOverrideTag("RenderType", "Transparent");
		// These are URP's transparent surface type and Unity BlendMode values SrcAlpha (5) and
		// OneMinusSrcAlpha (10), so this is standard alpha blending with culling off.
		Set(material, "_Surface", 1); Set(material, "_Blend", 0); Set(material, "_ZWrite", 0); Set(material, "_Cull", 0);
		Set(material, "_SrcBlend", 5); Set(material, "_DstBlend", 10);
		material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
		material.SetColor("_BaseColor", new Color(1, .98f, .91f, .52f));
		material.SetTexture("_BaseMap", Texture2D.whiteTexture);
		material.SetShaderPassEnabled("ShadowCaster", false); material.SetShaderPassEnabled("DepthOnly", false);
		return material;
	}
	public static void Tint(Material material, Color color)
	{
		// Each shade is 12% darker than the one before: multipliers 1, 0.88, 0.76 and 0.64, with
		// alpha forced to 1. White gives 0.64 grey in _Color_4.
		for (int i = 1; i <= 4; i++) material.SetColor("_Color_" + i,
			new Color(color.r * (1f - (i - 1) * .12f), color.g * (1f - (i - 1) * .12f), color.b * (1f - (i - 1) * .12f), 1));
	}
	public static Material[] Create()
	{
		Material? body = null, outline = null;
		foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
		{
			if (!material || !material.shader) continue;
			// The first toon match is kept unless a material named WaveWhite appears, which
			// replaces it. For the outline, the last match found wins.
			if (material.shader.name == "Shader Graphs/ToonWaveShader" && material.HasProperty("_Color_1")
			    && (!body || material.name == "WaveWhite")) body = material;
			if (material.shader.name == "Shader Graphs/OutlineShader") outline = material;
		}
		if (!body || !outline) throw new InvalidOperationException("Native toon/outline materials are unavailable in this scene");
		var bodyMaterial = new Material(body) { name = "Bonk Together honey maple" };
		var outlineMaterial = new Material(outline) { name = "Bonk Together native outline" };
		bodyMaterial.SetColor("_Color_1", new Color(1f, .86f, .61f));
		bodyMaterial.SetColor("_Color_2", new Color(.91f, .69f, .40f));
		bodyMaterial.SetColor("_Color_3", new Color(.73f, .49f, .28f));
		bodyMaterial.SetColor("_Color_4", new Color(.55f, .36f, .24f));
		foreach (var material in new[] { bodyMaterial, outlineMaterial })
		{
			Set(material, "_WindStrength", 0); Set(material, "_WindDensity", 0); Set(material, "_WindSpeed", 0); Set(material, "_Windspeed", 0);
			Set(material, "_FadeDistance", 100); Set(material, "_OutlineRenderDistance", 0);
			// By Unity's CullMode, the body culls back faces (2) and the outline culls front faces
			// (1), so only the outline's back faces draw.
			Set(material, "_Cull", material == bodyMaterial ? 2 : 1);
		}
		Set(bodyMaterial, "_Threshold_1", .7f); Set(bodyMaterial, "_Threshold_2", .3f); Set(bodyMaterial, "_Threshold_3", .05f);
		if (bodyMaterial.HasProperty("_Texture2D")) bodyMaterial.SetTexture("_Texture2D", Texture2D.whiteTexture);
		outlineMaterial.SetColor("_OutlineColor", new Color(.38f, .27f, .20f, 1f));
		Set(outlineMaterial, "_OutlineThickness", .0025f);
		Plugin.Log.LogInfo("Bat uses native shaders: " + bodyMaterial.shader.name + " + " + outlineMaterial.shader.name);
		return new[] { bodyMaterial, outlineMaterial };
	}
	/// <summary>
	/// Shader variants without a property are skipped quietly instead of failing.
	/// </summary>
	private static void Set(Material material, string property, float value)
	{
		if (material.HasProperty(property)) material.SetFloat(property, value);
	}
}
