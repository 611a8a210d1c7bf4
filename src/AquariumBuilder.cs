/*
 * Builds an aquarium build piece at runtime out of existing game prefabs, and keeps the fish shown
 * inside it in step with its single container slot. BuildGeometryAndRegister assembles stone-mesh
 * walls (with crystal materials when found), a floor and a tinted water box with flattened shader
 * parameters and a WaterVolume. It then adds networking, Piece, WearNTear and a 1x1 Container, and
 * registers the object with ZNetScene. ApplyRecipeAndRegisterInHammer must run afterwards, once
 * ObjectDB has its items, to set the cost and icon and add the piece to the hammer table. On each
 * copy of the piece, AquariumContainerContent polls the slot, and BuildFish swaps in a model
 * driven by FreeSwimAI, sized from the AquariumWaterInfo that BuildWater left on the water root.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChillFishing
{
    internal static class AquariumBuilder
    {
        /// <summary>
        /// Set only at the end of BuildGeometryAndRegister; ApplyRecipeAndRegisterInHammer reads it
        /// without a null check, so it must run after a successful build.
        /// </summary>
        internal static GameObject aquariumPrefab;
        internal static bool registered;

        /// <summary>
        /// Used in BuildSidePanel as the source of panel materials, and in BuildWater as the
        /// fallback material source when the barber water material is not found.
        /// </summary>
        private const string crystalWallPrefabName = "crystal_wall_1x1";
        /// <summary>
        /// Grid resolution for every water face and the surface: 24 segments give 25 x 25 = 625
        /// vertices and 24 x 24 x 6 = 3456 triangle indices per quad.
        /// </summary>
        private const int meshSegments = 24;
        /// <summary>
        /// Multiplies the source mesh's world scale in BuildFish, so the displayed fish is 70
        /// percent of its prefab size.
        /// </summary>
        private const float fishScale = 0.7f;
        /// <summary>
        /// Margins kept between the fish's scaled bounds and the water box in BuildFish: 0.15 from
        /// each side wall, 0.08 from top and bottom.
        /// </summary>
        private const float fishInsetWall = 0.15f;
        private const float fishInsetBottom = 0.08f;

        /// <summary>
        /// Matched by exact, case-sensitive name in OverrideRippleProperties and set to
        /// kFootstepTessKillValue instead of zero.
        /// </summary>
        private const string kTessPropertyName = "_Tess";
        private const float kFootstepTessKillValue = 1f;
        /// <summary>
        /// GetMaterialByNameFromPrefab searches this prefab for the first material whose lowercased
        /// name contains waterMaterialKeyword.
        /// </summary>
        private const string barberPrefabName = "piece_barber";
        private const string waterMaterialKeyword = "water";

        /// <summary>
        /// Lowercase substrings tested against lowercased Float and Range property names; any hit
        /// sets the property to zero, e.g. a property named _WaveHeight becomes _waveheight,
        /// contains wave, and is flattened.
        /// </summary>
        private static readonly string[] kRippleKeywords =
        {
            "wave", "wind", "choppy", "amplitude", "ripple", "distort",
            "height", "displace", "bump", "normal"
        };

        /// <summary>
        /// Plain data component on the water root; since it sits on the registered prefab, copies
        /// made from that prefab carry the same public field values, letting
        /// AquariumContainerContent size the fish without rebuilding geometry.
        /// </summary>
        private class AquariumWaterInfo : MonoBehaviour
        {
            /// <summary>
            /// Full extents of the inner water box along X, Y and Z, written by BuildWater;
            /// BuildFish halves them to get the swim box.
            /// </summary>
            public float InnerWidthX;
            public float WaterHeight;
            public float InnerDepthZ;
        }

        // simple free-swim AI: pick random targets strictly inside the
        // water box, steer the fish's heading toward each target a little
        // each frame (limited turn rate so direction changes look gradual,
        // not snappy), and move forward along current heading.
        private class FreeSwimAI : MonoBehaviour
        {
            /// <summary>
            /// Half-size of the box, around the parent's origin, that targets are drawn from;
            /// BuildFish assigns its own value computed from the water and fish sizes.
            /// </summary>
            public Vector3 LocalHalfExtents = new Vector3(0.6f, 0.15f, 0.25f);

            /// <summary>
            /// Target point in the parent's local space, i.e. relative to the water root, which is
            /// centred on the water's mid-height.
            /// </summary>
            private Vector3 targetLocal;
            /// <summary>
            /// moveSpeed is in local units per second and turnSpeed in degrees per second; both are
            /// rolled once per fish.
            /// </summary>
            private float moveSpeed;
            private float turnSpeed;
            /// <summary>
            /// Until this time Update does nothing, which gives a pause of 0 to 1.5 seconds after
            /// each new target.
            /// </summary>
            private float nextTargetTime;

            private void Start()
            {
                // Start, not Awake, so the box BuildFish assigns after AddComponent is used.
                // Starts at a random point in the box with a random yaw about the vertical axis
                // only.
                transform.localPosition = PickTarget();
                transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Example: moveSpeed 0.2 and turnSpeed 120 at 60 frames per second move the fish
                // about 0.0033 units and turn it at most 2 degrees per frame.
                moveSpeed = UnityEngine.Random.Range(0.12f, 0.28f);
                turnSpeed = UnityEngine.Random.Range(60f, 160f);
                ChooseNewTarget();
            }

            private Vector3 PickTarget()
            {
                return new Vector3(
                    UnityEngine.Random.Range(-LocalHalfExtents.x, LocalHalfExtents.x),
                    UnityEngine.Random.Range(-LocalHalfExtents.y, LocalHalfExtents.y),
                    UnityEngine.Random.Range(-LocalHalfExtents.z, LocalHalfExtents.z));
            }

            private void ChooseNewTarget()
            {
                targetLocal = PickTarget();
                // The random delay is what makes the fish hover for a moment before heading off
                // again.
                nextTargetTime = Time.time + UnityEngine.Random.Range(0f, 1.5f);
            }

            private void Update()
            {
                if (Time.time < nextTargetTime)
                {
                    return;
                }

                Vector3 toTarget = targetLocal - transform.localPosition;
                // Within 0.03 units the target counts as reached; a new one is chosen and this
                // frame does no movement.
                if (toTarget.magnitude < 0.03f)
                {
                    ChooseNewTarget();
                    return;
                }

                // Aims the full heading, pitch included, at the target; RotateTowards caps the
                // change at turnSpeed degrees per second.
                Quaternion targetRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                transform.localRotation = Quaternion.RotateTowards(transform.localRotation, targetRotation, turnSpeed * Time.deltaTime);
                // Moves along the current heading, not straight at the target, so the path curves
                // while the heading catches up; it slows as the heading turns away from the target
                // and stops beside or behind it, so a close target is reached instead of circled,
                // and it never leaves the box.
                Vector3 heading = transform.localRotation * Vector3.forward;
                float speed = moveSpeed * Mathf.Clamp01(Vector3.Dot(heading, toTarget.normalized));
                transform.localPosition = Vector3.Max(-LocalHalfExtents, Vector3.Min(LocalHalfExtents, transform.localPosition + heading * (speed * Time.deltaTime)));
            }
        }

        /// <summary>
        /// Runs on each copy of the piece beside its Container and rebuilds the fish only when the
        /// slot's item prefab changes.
        /// </summary>
        private class AquariumContainerContent : MonoBehaviour
        {
            /// <summary>
            /// The slot is read at most twice a second, so a change appears after up to 0.5
            /// seconds.
            /// </summary>
            private const float checkInterval = 0.5f;

            private Container container;
            /// <summary>
            /// Null stands for an empty slot; it starts null, so a container that is empty at start
            /// matches at once and builds nothing.
            /// </summary>
            private string lastItemPrefabName;
            private float nextCheckTime;

            private void Awake()
            {
                container = GetComponent<Container>();
                nextCheckTime = Time.time + checkInterval;
            }

            private void Start()
            {
                // By now this copy's water volume has registered itself; keep the tank's own water
                // out of the global list.
                WaterVolume.Instances.Remove(GetComponentInChildren<WaterVolume>());
            }

            private void Update()
            {
                if (Time.time < nextCheckTime)
                {
                    return;
                }
                nextCheckTime = Time.time + checkInterval;
                CheckSlotChanged();
            }

            private void CheckSlotChanged()
            {
                ZNetScene scene = ZNetScene.instance;
                Inventory inventory = container != null ? container.GetInventory() : null;
                // Without the scene or inventory the check simply waits for the next interval,
                // leaving lastItemPrefabName unchanged so the change is still seen later.
                if (scene == null || inventory == null)
                {
                    return;
                }

                // Only the first item is read, matching the 1 x 1 container set up in
                // BuildGeometryAndRegister; an item with no drop prefab counts as an empty slot.
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                string currentItemPrefabName = items.Count > 0 && items[0].m_dropPrefab != null
                    ? items[0].m_dropPrefab.name
                    : null;

                // Comparing prefab names means replacing an item with another of the same prefab
                // keeps the existing fish.
                if (currentItemPrefabName == lastItemPrefabName)
                {
                    return;
                }
                // Recorded before the water lookup, so if the water is missing the same item is
                // not tried again until the slot changes.
                lastItemPrefabName = currentItemPrefabName;

                // Direct-child lookup; BuildWater parents the AquariumWater root straight under
                // the piece root.
                Transform waterParent = transform.Find("AquariumWater");
                AquariumWaterInfo info = waterParent != null ? waterParent.GetComponent<AquariumWaterInfo>() : null;
                if (waterParent == null || info == null)
                {
                    ZLog.LogWarning("[ChillFishing] Aquarium: content changed but AquariumWater/AquariumWaterInfo not found.");
                    return;
                }

                // A non-fish item resolves to null and takes the removal branch, so the tank is
                // emptied.
                string speciesPrefabName = currentItemPrefabName != null ? ResolveSpeciesFromItemPrefab(scene, currentItemPrefabName) : null;
                ZLog.Log($"[ChillFishing] Aquarium: slot item='{currentItemPrefabName ?? "(empty)"}' -> species='{speciesPrefabName ?? "(none)"}'.");

                if (speciesPrefabName != null)
                {
                    BuildFish(scene, waterParent, info.InnerWidthX, info.WaterHeight, info.InnerDepthZ, speciesPrefabName);
                }
                else
                {
                    RemoveExistingFish(waterParent);
                }
            }
        }

        /// <summary>
        /// tints a water renderer through a per-instance
        /// MaterialPropertyBlock, writing whichever of
        /// _Color/_BaseColor/_TintColor/_WaterColor/_SurfaceColor/_ShallowColor
        /// the shader actually exposes, never touching the shared material
        /// itself.
        /// </summary>
        private static void TintWaterRenderer(MeshRenderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            // Which properties exist is decided from the shared material's shader, while the
            // values go only into this renderer's block.
            UnityEngine.Material material = renderer.sharedMaterial;
            if (material == null)
            {
                return;
            }

            // translucent teal (green/blue dominant, low red), semi-transparent.
            Color tint = new Color(0.2f, 0.45f, 0.55f, 0.6f);

            string[] colorProps = { "_Color", "_BaseColor", "_TintColor", "_WaterColor", "_SurfaceColor", "_ShallowColor" };

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Starting from the renderer's existing block keeps values written earlier, such as
            // those from OverrideRippleProperties.
            renderer.GetPropertyBlock(block);

            bool applied = false;
            // Every listed property the shader has gets the same tint, so a shader with both
            // _Color and _BaseColor has both set.
            foreach (string prop in colorProps)
            {
                if (material.HasProperty(prop))
                {
                    block.SetColor(prop, tint);
                    applied = true;
                }
            }

            // With no match the block is never written back, leaving the renderer as it was.
            if (!applied)
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: water shader exposes none of the known color property names -- no tint applied.");
                return;
            }

            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Builds a flat grid in the local XZ plane centred on the origin, with all normals +Y, UVs
        /// running 0 to 1 across the grid and white vertex colours; callers rotate it into place.
        /// </summary>
        private static Mesh BuildFlatGrid(float width, float depth, int segmentsX, int segmentsZ)
        {
            // Clamping to one segment means a zero or negative count still produces a single quad.
            segmentsX = Mathf.Max(1, segmentsX);
            segmentsZ = Mathf.Max(1, segmentsZ);
            int vx = segmentsX + 1;
            int vz = segmentsZ + 1;

            Vector3[] verts = new Vector3[vx * vz];
            Vector3[] normals = new Vector3[verts.Length];
            Vector2[] uvs = new Vector2[verts.Length];
            Color[] colors = new Color[verts.Length];

            float halfWidth = width * 0.5f;
            float halfDepth = depth * 0.5f;

            for (int iz = 0; iz < vz; iz++)
            {
                float z = (float)iz / segmentsZ;
                for (int ix = 0; ix < vx; ix++)
                {
                    float x = (float)ix / segmentsX;
                    // Row-major index: with segmentsX 2, vx is 3, so vertex (ix 1, iz 1) has index
                    // 4.
                    int i = iz * vx + ix;
                    verts[i] = new Vector3(-halfWidth + x * width, 0f, -halfDepth + z * depth);
                    normals[i] = Vector3.up;
                    uvs[i] = new Vector2(x, z);
                    colors[i] = Color.white;
                }
            }

            int[] tris = new int[segmentsX * segmentsZ * 6];
            int t = 0;
            for (int iz = 0; iz < segmentsZ; iz++)
            {
                for (int ix = 0; ix < segmentsX; ix++)
                {
                    // Each cell is split along the i1-i2 diagonal, wound clockwise seen from +Y so
                    // the front faces point up; for the first cell with vx 3 this gives triangles
                    // (0,3,1) and (1,3,4).
                    int i0 = iz * vx + ix;
                    int i1 = i0 + 1;
                    int i2 = i0 + vx;
                    int i3 = i2 + 1;
                    tris[t++] = i0;
                    tris[t++] = i2;
                    tris[t++] = i1;
                    tris[t++] = i1;
                    tris[t++] = i2;
                    tris[t++] = i3;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "AquariumWaterSurfaceGrid";
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = tris;
            // Tangents are derived from the normals and UVs set above, so this has to come after
            // them.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Creates one face of the water box: a grid of faceWidth along the mesh's X and faceHeight
        /// along its Z, turned so its +Y side points along outwardNormal and placed at localCenter.
        /// </summary>
        private static void BuildBodyFace(Transform parent, Vector3 localCenter, Vector3 outwardNormal, float faceWidth, float faceHeight, int segments, UnityEngine.Material[] materials, List<MeshRenderer> collectRenderers)
        {
            GameObject faceGo = new GameObject("BodyFace");
            faceGo.transform.SetParent(parent, false);
            faceGo.transform.localPosition = localCenter;
            // mesh lies in local XZ plane with its front face (+Y) pre-wound.
            faceGo.transform.localRotation = Quaternion.FromToRotation(Vector3.up, outwardNormal);
            MeshFilter filter = faceGo.AddComponent<MeshFilter>();
            // segments is used in both directions, so every face has the same cell count whatever
            // its size.
            Mesh mesh = BuildFlatGrid(faceWidth, faceHeight, segments, segments);
            AddMirroredBackfaceTriangles(mesh);
            filter.sharedMesh = mesh;

            MeshRenderer renderer = faceGo.AddComponent<MeshRenderer>();
            if (materials != null)
            {
                // With null materials nothing is assigned here; BuildWater logs that case.
                renderer.sharedMaterials = materials;
            }
            // Handed back so BuildWater can apply its per-renderer block overrides to each face.
            collectRenderers?.Add(renderer);
        }

        /// <summary>
        /// Appends a copy of every triangle with its second and third indices swapped, reversing
        /// the winding so the face also draws from behind; vertices and normals are shared, and the
        /// index count doubles, e.g. 3456 to 6912.
        /// </summary>
        private static void AddMirroredBackfaceTriangles(Mesh mesh)
        {
            int[] originalTris = mesh.triangles;
            int[] newTris = new int[originalTris.Length * 2];
            Array.Copy(originalTris, newTris, originalTris.Length);
            for (int i = 0; i < originalTris.Length; i += 3)
            {
                newTris[originalTris.Length + i] = originalTris[i];
                newTris[originalTris.Length + i + 1] = originalTris[i + 2];
                newTris[originalTris.Length + i + 2] = originalTris[i + 1];
            }
            mesh.triangles = newTris;
        }

        /// <summary>
        /// six faces only around the water; no interior layer planes.
        /// </summary>
        private static List<MeshRenderer> BuildFaceShell(Transform parent, float width, float height, float depth, int segments, UnityEngine.Material[] materials)
        {
            List<MeshRenderer> allRenderers = new List<MeshRenderer>();

            float halfW = width * 0.5f;
            float halfH = height * 0.5f;
            float halfD = depth * 0.5f;

            // Top and bottom faces span width by depth.
            BuildBodyFace(parent, new Vector3(0f, halfH, 0f), Vector3.up, width, depth, segments, materials, allRenderers);
            BuildBodyFace(parent, new Vector3(0f, -halfH, 0f), Vector3.down, width, depth, segments, materials, allRenderers);

            // Rotating up onto right or left carries the mesh's X onto the vertical axis, so
            // height is passed as faceWidth and depth as faceHeight.
            BuildBodyFace(parent, new Vector3(halfW, 0f, 0f), Vector3.right, height, depth, segments, materials, allRenderers);
            BuildBodyFace(parent, new Vector3(-halfW, 0f, 0f), Vector3.left, height, depth, segments, materials, allRenderers);

            // For the front and back faces the mesh's Z ends up vertical, so width comes first,
            // then height.
            BuildBodyFace(parent, new Vector3(0f, 0f, halfD), Vector3.forward, width, height, segments, materials, allRenderers);
            BuildBodyFace(parent, new Vector3(0f, 0f, -halfD), Vector3.back, width, height, segments, materials, allRenderers);

            return allRenderers;
        }

        /// <summary>
        /// flattens a shader's wave/ripple-like float parameters on a single
        /// renderer's own MaterialPropertyBlock instead of touching the
        /// shared material, so the rest of the world's instances of this
        /// material are unaffected. the tessellation property is pinned to
        /// its minimum instead of zeroed.
        /// </summary>
        private static void OverrideRippleProperties(Renderer renderer, string label)
        {
            if (renderer == null)
            {
                return;
            }

            UnityEngine.Material material = renderer.sharedMaterial;
            if (material == null || material.shader == null)
            {
                return;
            }

            Shader shader = material.shader;
            // Walks every property the shader declares and filters them by type and name below.
            int propertyCount = shader.GetPropertyCount();

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Reading the current block first keeps any tint already set, as TintWaterRenderer
            // does before this on the body faces.
            renderer.GetPropertyBlock(block);

            bool appliedAny = false;
            for (int index = 0; index < propertyCount; index++)
            {
                ShaderPropertyType type = shader.GetPropertyType(index);
                // Only Float and Range properties are touched; colours, vectors and textures are
                // skipped even when their names match.
                if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range)
                {
                    continue;
                }

                string propName = shader.GetPropertyName(index);
                // Keyword matching is case-insensitive through this lowercased copy, while the
                // _Tess check compares the original name exactly.
                string lower = propName.ToLowerInvariant();
                if (propName == kTessPropertyName)
                {
                    block.SetFloat(propName, kFootstepTessKillValue);
                    appliedAny = true;
                    continue;
                }

                bool matched = false;
                foreach (string keyword in kRippleKeywords)
                {
                    if (lower.Contains(keyword))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    continue;
                }

                block.SetFloat(propName, 0f);
                appliedAny = true;
            }

            if (!appliedAny)
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: {label} -- no wave/ripple-like shader property found to flatten.");
                return;
            }

            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Returns the first material, over all child renderers including inactive ones, whose
        /// lowercased name contains nameContainsLower; that argument must already be lowercase,
        /// since only the material name is lowered. Returns null when the prefab or a match is
        /// missing.
        /// </summary>
        private static UnityEngine.Material GetMaterialByNameFromPrefab(ZNetScene scene, string prefabName, string nameContainsLower)
        {
            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null)
            {
                return null;
            }

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                UnityEngine.Material[] sharedMaterials = renderer.sharedMaterials;
                if (sharedMaterials == null)
                {
                    continue;
                }
                foreach (UnityEngine.Material material in sharedMaterials)
                {
                    if (material != null && !string.IsNullOrEmpty(material.name) && material.name.ToLowerInvariant().Contains(nameContainsLower))
                    {
                        return material;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the materials of the prefab's first active child renderer, or null when the name
        /// is empty, the prefab is missing or it has no materials.
        /// </summary>
        private static UnityEngine.Material[] ResolvePanelMaterials(ZNetScene scene, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null)
            {
                return null;
            }

            Renderer renderer = prefab.GetComponentInChildren<Renderer>();
            if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
            {
                return null;
            }

            return renderer.sharedMaterials;
        }

        /// <summary>
        /// Makes a panel that reuses a stone prefab's mesh stretched to targetSize, swaps in the
        /// crystal prefab's materials when they exist and adds a box collider; returns null and
        /// builds nothing when the source mesh is missing.
        /// </summary>
        private static GameObject BuildSidePanel(ZNetScene scene, string sourcePrefabName, Vector3 targetSize, Vector3 localPos, Quaternion localRot, Transform parent)
        {
            GameObject source = scene.GetPrefab(sourcePrefabName);
            if (source == null)
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: source prefab '{sourcePrefabName}' not found, skipping panel.");
                return null;
            }

            MeshFilter sourceFilter = source.GetComponentInChildren<MeshFilter>();
            MeshRenderer sourceRenderer = source.GetComponentInChildren<MeshRenderer>();
            if (sourceFilter == null || sourceRenderer == null || sourceFilter.sharedMesh == null)
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: '{sourcePrefabName}' has no usable mesh, skipping panel.");
                return null;
            }

            GameObject panel = new GameObject($"Panel_{sourcePrefabName}");
            panel.transform.SetParent(parent, false);
            panel.transform.localPosition = localPos;
            panel.transform.localRotation = localRot;

            MeshFilter filter = panel.AddComponent<MeshFilter>();
            filter.sharedMesh = sourceFilter.sharedMesh;

            // per-side visuals default to the original stone materials; the
            // crystal wall material overrides them when it can be found.
            UnityEngine.Material[] visualMaterials = sourceRenderer.sharedMaterials;
            // The crystal wall prefab is looked up again for each panel.
            GameObject crystalSource = scene.GetPrefab(crystalWallPrefabName);
            MeshRenderer crystalRenderer = crystalSource != null ? crystalSource.GetComponentInChildren<MeshRenderer>() : null;
            if (crystalRenderer != null && crystalRenderer.sharedMaterials.Length > 0)
            {
                visualMaterials = crystalRenderer.sharedMaterials;
            }
            else
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: crystal material prefab '{crystalWallPrefabName}' not found or has no material -- keeping stone material for now.");
            }

            MeshRenderer renderer = panel.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = visualMaterials;

            // Scale per axis is target size over source mesh size, e.g. a mesh 2 units wide
            // stretched to 3 gets 1.5; an axis near zero keeps scale 1 so it is never divided by.
            Vector3 srcSize = filter.sharedMesh.bounds.size;
            panel.transform.localScale = new Vector3(
                srcSize.x > 0.0001f ? targetSize.x / srcSize.x : 1f,
                srcSize.y > 0.0001f ? targetSize.y / srcSize.y : 1f,
                srcSize.z > 0.0001f ? targetSize.z / srcSize.z : 1f);

            // The collider uses the unscaled mesh bounds because the panel's localScale already
            // stretches it to targetSize.
            BoxCollider collider = panel.AddComponent<BoxCollider>();
            collider.center = filter.sharedMesh.bounds.center;
            collider.size = filter.sharedMesh.bounds.size;

            return panel;
        }

        /// <summary>
        /// Creates the AquariumWater root centred between floorTopY and surfaceY, holding a trigger
        /// box, a six-face water shell, a surface grid, a WaterVolume and the AquariumWaterInfo
        /// that later fish builds read.
        /// </summary>
        private static void BuildWater(ZNetScene scene, Transform parent, float floorTopY, float surfaceY, float innerWidthX, float innerDepthZ)
        {
            // With the values from BuildGeometryAndRegister, 0.975 - 0.15 gives 0.825, and the
            // root sits at 0.15 + 0.4125 = 0.5625.
            float waterHeight = surfaceY - floorTopY;

            if (waterHeight <= 0f)
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: surfaceY <= floorTopY, skipping water.");
                return;
            }

            GameObject waterRoot = new GameObject("AquariumWater");
            waterRoot.transform.SetParent(parent, false);
            waterRoot.transform.localPosition = new Vector3(0f, floorTopY + waterHeight * 0.5f, 0f);

            // The trigger covers exactly the inner water box.
            BoxCollider trigger = waterRoot.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(innerWidthX, waterHeight, innerDepthZ);

            // The barber water material is preferred; when the crystal wall materials are used
            // instead, they get only the tint, not the ripple flattening.
            UnityEngine.Material barberWaterMat = GetMaterialByNameFromPrefab(scene, barberPrefabName, waterMaterialKeyword);
            UnityEngine.Material[] faceMats = barberWaterMat != null
                ? new UnityEngine.Material[] { barberWaterMat }
                : ResolvePanelMaterials(scene, crystalWallPrefabName);

            GameObject bodyInstance = new GameObject("WaterBody");
            bodyInstance.transform.SetParent(waterRoot.transform, false);
            bodyInstance.transform.localPosition = Vector3.zero;
            // The shell is 98 percent of the water height, 0.8085 of 0.825, so its top face sits
            // just under the surface grid instead of in the same plane.
            List<MeshRenderer> shell = BuildFaceShell(bodyInstance.transform, innerWidthX, waterHeight * 0.98f, innerDepthZ, meshSegments, faceMats);

            if (faceMats != null)
            {
                foreach (MeshRenderer face in shell)
                {
                    TintWaterRenderer(face);
                    if (barberWaterMat != null)
                    {
                        OverrideRippleProperties(face, "water body face");
                    }
                }
            }
            else
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: no material found (barber water, mist or crystal) for water body.");
            }

            GameObject surfaceGo = new GameObject("WaterSurface");
            surfaceGo.transform.SetParent(waterRoot.transform, false);
            // Half the water height above the root's centre is surfaceY in the parent's space.
            surfaceGo.transform.localPosition = new Vector3(0f, waterHeight * 0.5f, 0f);
            surfaceGo.transform.localRotation = Quaternion.identity;
            surfaceGo.transform.localScale = Vector3.one;

            MeshFilter surfaceFilter = surfaceGo.AddComponent<MeshFilter>();
            // The surface grid gets no mirrored triangles, unlike the shell faces.
            surfaceFilter.sharedMesh = BuildFlatGrid(innerWidthX, innerDepthZ, meshSegments, meshSegments);

            MeshRenderer surfaceRenderer = surfaceGo.AddComponent<MeshRenderer>();
            UnityEngine.Material[] waterMaterials = barberWaterMat != null
                ? new UnityEngine.Material[] { barberWaterMat }
                : ResolvePanelMaterials(scene, crystalWallPrefabName);
            if (waterMaterials != null)
            {
                surfaceRenderer.sharedMaterials = waterMaterials;
                if (barberWaterMat != null)
                {
                    OverrideRippleProperties(surfaceRenderer, "water surface");
                }
            }
            else
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: no material found (barber water, ice or crystal) for water surface.");
            }

            // Tinting runs after the ripple override here but before it on the shell; each reads
            // the renderer's existing block, so both sets of values survive either way.
            TintWaterRenderer(surfaceRenderer);

            WaterVolume waterVolume = waterRoot.AddComponent<WaterVolume>();
            // Points the volume at this surface renderer and fixes its depth to the water height,
            // with no surface offset and no global wind.
            waterVolume.m_waterSurface = surfaceRenderer;
            waterVolume.m_useGlobalWind = false;
            waterVolume.m_forceDepth = waterHeight;
            waterVolume.m_surfaceOffset = 0f;

            // Stored last so the content component on each copy can size the fish box from these
            // values.
            AquariumWaterInfo info = waterRoot.AddComponent<AquariumWaterInfo>();
            info.InnerWidthX = innerWidthX;
            info.WaterHeight = waterHeight;
            info.InnerDepthZ = innerDepthZ;
        }

        /// <summary>
        /// Looks only for a direct child named AquariumFish; Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        private static void RemoveExistingFish(Transform waterParent)
        {
            Transform existing = waterParent.Find("AquariumFish");
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing.gameObject);
            }
        }

        /// <summary>
        /// Builds a new fish under the water root from the species prefab's first MeshFilter and
        /// MeshRenderer, then gives it a FreeSwimAI box shrunk so the scaled mesh stays inside the
        /// water. When the prefab or its mesh is missing, any earlier fish is left in place.
        /// </summary>
        private static void BuildFish(ZNetScene scene, Transform waterParent, float innerWidthX, float waterHeight, float innerDepthZ, string speciesPrefabName)
        {
            GameObject fishSource = scene.GetPrefab(speciesPrefabName);
            if (fishSource == null)
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: fish prefab '{speciesPrefabName}' not found, skipping fish.");
                return;
            }

            MeshFilter fishFilter = fishSource.GetComponentInChildren<MeshFilter>();
            MeshRenderer fishRenderer = fishSource.GetComponentInChildren<MeshRenderer>();
            if (fishFilter == null || fishRenderer == null || fishFilter.sharedMesh == null)
            {
                ZLog.LogWarning($"[ChillFishing] Aquarium: '{speciesPrefabName}' has no usable mesh, skipping fish.");
                return;
            }

            // replace any previously built fish rather than risking two fish at once.
            RemoveExistingFish(waterParent);

            GameObject fishRoot = new GameObject("AquariumFish");
            fishRoot.transform.SetParent(waterParent, false);

            GameObject fishModel = new GameObject("Model");
            fishModel.transform.SetParent(fishRoot.transform, false);
            // center the mesh on its own pivot regardless of how the source
            // prefab happened to author the root transform
            fishModel.transform.localPosition = fishSource.transform.InverseTransformPoint(fishFilter.transform.position);
            fishModel.transform.localRotation = Quaternion.Inverse(fishSource.transform.rotation) * fishFilter.transform.rotation;
            // lossyScale includes the scales of the source's parents, so the copy keeps the
            // source's size before the fishScale reduction.
            Vector3 fishModelScale = fishFilter.transform.lossyScale * fishScale;
            fishModel.transform.localScale = fishModelScale;

            MeshFilter modelFilter = fishModel.AddComponent<MeshFilter>();
            modelFilter.sharedMesh = fishFilter.sharedMesh;
            MeshRenderer modelRenderer = fishModel.AddComponent<MeshRenderer>();
            modelRenderer.sharedMaterials = fishRenderer.sharedMaterials;

            Vector3 scaledExtents = Vector3.Scale(fishFilter.sharedMesh.bounds.size, fishModelScale);
            // The larger horizontal extent is used for both X and Z because the fish can yaw to
            // face any direction.
            float halfLateral = Mathf.Max(scaledExtents.x, scaledExtents.z) * 0.5f;
            float halfVertical = scaledExtents.y * 0.5f;

            // Example: a fish 0.4 long and 0.1 tall in the 2.775 x 0.825 x 1.275 water gets half
            // extents 1.3875 - 0.15 - 0.2 = 1.0375, 0.4125 - 0.08 - 0.05 = 0.2825 and 0.6375 -
            // 0.15 - 0.2 = 0.2875; the Max floors keep a small box when the fish nearly fills the
            // tank.
            Vector3 halfExtents = new Vector3(
                Mathf.Max(0.02f, innerWidthX * 0.5f - fishInsetWall - halfLateral),
                Mathf.Max(0.01f, waterHeight * 0.5f - fishInsetBottom - halfVertical),
                Mathf.Max(0.02f, innerDepthZ * 0.5f - fishInsetWall - halfLateral));

            fishRoot.AddComponent<FreeSwimAI>().LocalHalfExtents = halfExtents;
        }

        /// <summary>
        /// maps a fish item prefab straight to the prefab to display; items
        /// without a Fish component yield no species.
        /// </summary>
        private static string ResolveSpeciesFromItemPrefab(ZNetScene scene, string itemPrefabName)
        {
            // The item prefab itself is what gets displayed, so BuildFish takes its mesh from the
            // same object that carries the Fish component.
            GameObject itemPrefab = scene.GetPrefab(itemPrefabName);
            if (itemPrefab == null || itemPrefab.GetComponent<Fish>() == null)
            {
                return null;
            }
            return itemPrefabName;
        }

        /// <summary>
        /// Builds the piece once as an object kept across scene loads under an inactive holder, so
        /// it is neither shown nor run in the world while its copies are, adds its geometry and
        /// game components, then adds it to the scene's prefab list and name-hash table so it can
        /// be found by name.
        /// </summary>
        public static void BuildGeometryAndRegister(ZNetScene scene)
        {
            GameObject holder = new GameObject("CF_AquariumPrefabHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject container = new GameObject("CF_AquariumTest");
            container.transform.SetParent(holder.transform, false);

            // Long walls are 3 wide, 1.35 tall and 0.225 thick, centred at half their height,
            // 0.675; the short walls at x = ±1.4625 are turned 90 degrees to close the ends.
            BuildSidePanel(scene, "stone_wall_2x1", new Vector3(3f, 1.35f, 0.225f), new Vector3(0f, 0.675f, 0.7125f), Quaternion.identity, container.transform);
            BuildSidePanel(scene, "stone_wall_2x1", new Vector3(3f, 1.35f, 0.225f), new Vector3(0f, 0.675f, -0.7125f), Quaternion.identity, container.transform);
            BuildSidePanel(scene, "stone_wall_1x1", new Vector3(1.5f, 1.35f, 0.225f), new Vector3(1.4625f, 0.675f, 0f), Quaternion.Euler(0f, 90f, 0f), container.transform);
            BuildSidePanel(scene, "stone_wall_1x1", new Vector3(1.5f, 1.35f, 0.225f), new Vector3(-1.4625f, 0.675f, 0f), Quaternion.Euler(0f, 90f, 0f), container.transform);
            // Euler 90 about X stands the panel's local Z upright, so 0.15 becomes the floor
            // thickness; its centre height 0.075 is half of that, and 0.15 is what BuildWater
            // receives as floorTopY.
            BuildSidePanel(scene, "stone_floor_2x2", new Vector3(3f, 1.5f, 0.15f), new Vector3(0f, 0.075f, 0f), Quaternion.Euler(90f, 0f, 0f), container.transform);

            // Inner width 2.775 and depth 1.275 are the 3 x 1.5 footprint less one 0.225 wall
            // thickness.
            BuildWater(scene, container.transform, 0.15f, 0.975f, 2.775f, 1.275f);

            // Root collider covering the whole 3 x 1.35 x 1.5 tank from the ground up.
            BoxCollider bounds = container.AddComponent<BoxCollider>();
            bounds.center = new Vector3(0f, 0.675f, 0f);
            bounds.size = new Vector3(3f, 1.35f, 1.5f);

            ZNetView.StartGhostInit();
            ZNetView zNetView = container.AddComponent<ZNetView>();
            ZNetView.FinishGhostInit();
            zNetView.m_persistent = true;

            ZSyncTransform zSyncTransform = container.AddComponent<ZSyncTransform>();
            zSyncTransform.m_syncPosition = true;
            zSyncTransform.m_syncRotation = true;

            Piece piece = container.AddComponent<Piece>();
            piece.m_name = "$chillfishing_aquarium";
            piece.m_description = "$chillfishing_aquarium_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundPiece = false;

            // WearNTear values are copied from the workbench when it exists; otherwise the
            // component keeps its own defaults.
            WearNTear reference = scene.GetPrefab("piece_workbench")?.GetComponent<WearNTear>();
            WearNTear wearNTear = container.AddComponent<WearNTear>();
            if (reference != null)
            {
                wearNTear.m_health = reference.m_health;
                wearNTear.m_materialType = reference.m_materialType;
                wearNTear.m_noSupportWear = reference.m_noSupportWear;
                wearNTear.m_noRoofWear = reference.m_noRoofWear;
                wearNTear.m_supports = reference.m_supports;
                wearNTear.m_burnable = reference.m_burnable;
                wearNTear.m_minToolTier = reference.m_minToolTier;
                wearNTear.m_hitEffect = reference.m_hitEffect;
                wearNTear.m_destroyedEffect = reference.m_destroyedEffect;
                wearNTear.m_switchEffect = reference.m_switchEffect;
            }
            else
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: 'piece_workbench' WearNTear not found -- using WearNTear defaults (100 HP, Wood material) instead.");
            }

            Container containerComponent = container.AddComponent<Container>();
            containerComponent.m_name = "$chillfishing_aquarium";
            containerComponent.m_width = 1;
            containerComponent.m_height = 1;
            containerComponent.m_privacy = Container.PrivacySetting.Public;
            // Borrows the wooden chest's inventory background; the null-conditional chain leaves
            // it null if that prefab or its Container is missing.
            containerComponent.m_bkg = scene.GetPrefab("piece_chest_wood")?.GetComponent<Container>()?.m_bkg;

            // Needs the Container on the same object, whose inventory it polls to drive the fish.
            container.AddComponent<AquariumContainerContent>();

            // register like a normal ZNetScene prefab: add straight into the
            // live ZNetScene's own prefab list and named-prefab cache.
            scene.m_prefabs.Add(container);
            // The name table is read by reflection through Harmony's AccessTools and keyed by the
            // stable hash of the object's name, CF_AquariumTest.
            Dictionary<int, GameObject> namedPrefabs =
                (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            namedPrefabs[container.name.GetStableHashCode()] = container;

            // Assigned only after every step above has run, for ApplyRecipeAndRegisterInHammer to
            // use.
            aquariumPrefab = container;
            ZLog.Log("[ChillFishing] Aquarium geometry built and registered as a findable prefab.");
        }

        /// <summary>
        /// later pass, once ObjectDB has populated its items -- never called
        /// from the same lifecycle point as BuildGeometryAndRegister above.
        /// </summary>
        public static void ApplyRecipeAndRegisterInHammer(ObjectDB objectDB)
        {
            // Reads the Piece added in BuildGeometryAndRegister, so aquariumPrefab must already be
            // set.
            Piece made = aquariumPrefab.GetComponent<Piece>();

            GameObject gemPrefab = objectDB.GetItemPrefab("Crystal");
            if (gemPrefab != null)
            {
                ItemDrop gemData = gemPrefab.GetComponent<ItemDrop>();
                // Cost is one Crystal; this array replaces any requirements set before.
                made.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement { m_resItem = gemData, m_amount = 1, m_recover = true },
                };

                // same icon as the item in inventory/HUD
                Sprite[] icons = gemData?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0)
                {
                    // The first icon of the crystal item is reused as the piece's build-menu icon.
                    made.m_icon = icons[0];
                }
            }
            else
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: 'Crystal' item prefab still not found in ObjectDB.Awake -- piece registered with no cost/icon set.");
            }

            GameObject hammerPrefab = objectDB.GetItemPrefab("Hammer");
            PieceTable hammerPieceTable = hammerPrefab != null
                ? hammerPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null;

            if (hammerPieceTable != null)
            {
                // The Contains check keeps repeated calls from listing the piece twice.
                if (!hammerPieceTable.m_pieces.Contains(aquariumPrefab))
                {
                    hammerPieceTable.m_pieces.Add(aquariumPrefab);
                }
                ZLog.Log("[ChillFishing] Aquarium piece added to the hammer build menu (1 Crystal, Misc category).");
            }
            else
            {
                ZLog.LogWarning("[ChillFishing] Aquarium: could not resolve the hammer's PieceTable via ItemDrop.m_itemData.m_shared.m_buildPieces -- piece exists but won't show in the build menu.");
            }
        }
    }
}
