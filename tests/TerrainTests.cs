/*
 * Tests terrain generation and the features built on it: the seeded height map, the flat base,
 * chunk meshes with one shared material, and the boundary ring. Further tests cover meteor
 * impacts, footprint decals and landing dust. Terrain creates a generator and calls Generate, and
 * PlayerOn places an inactive player at the base surface. Down casts from 300 m above a point
 * across 600 m and fails the test when nothing is hit.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Xunit;

public class TerrainTests : GameTest
{
    /// <summary>A generated terrain of size × size cells (2 m each) centred on the position.</summary>
    static TerrainGenerator Terrain(Vector3 position, int size)
    {
        var terrain = new GameObject("Terrain").AddComponent<TerrainGenerator>();
        terrain.transform.position = position;
        terrain.width = terrain.length = size;
        terrain.Generate();
        return terrain;
    }

    /// <summary>The inactive player rig at the terrain's centre, the given height above the base area.</summary>
    static GameObject PlayerOn(TerrainGenerator terrain, float above = 0f) =>
        Level.CreatePlayer(terrain.transform.position + Vector3.up * (terrain.groundHeight * terrain.stepHeight + above));

    static RaycastHit Down(Vector3 point)
    {
        Assert.True(Physics.Raycast(point + Vector3.up * 300f, Vector3.down, out RaycastHit hit, 600f));
        return hit;
    }

    [Fact]
    public void SeedDecidesMapBaseIsFlatAndGenerationBuildsCentredChunksAndRing()
    {
        TerrainGenerator terrain = Terrain(new Vector3(100f, 0f, 50f), 32);
        int[,] map = terrain.BuildHeightMap();
        // xUnit compares the arrays element by element, so the same seed must give an identical
        // map.
        Assert.Equal(map, terrain.BuildHeightMap());
        for (int x = 0; x < 32; x++)
            for (int z = 0; z < 32; z++)
                if (Vector2.Distance(new Vector2(x + .5f, z + .5f), new Vector2(16f, 16f)) < terrain.baseRadius)
                    Assert.Equal(terrain.groundHeight, map[x, z]);

        RaycastHit hit = Down(terrain.transform.position);
        Assert.True(hit.collider is MeshCollider && hit.transform.IsChildOf(terrain.GeneratedRoot));
        Assert.Equal(terrain.groundHeight * terrain.stepHeight, hit.point.y, 3);
        Assert.Single(terrain.GeneratedRoot.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).Distinct());

        // Кольцо: внутренняя грань на гребне (0.94 радиуса), верх — запас над высшей точкой.
        float top = map.Cast<int>().Max() * terrain.stepHeight + terrain.boundaryHeadroom;
        // The cast starts 1 m below the ring's top and aims outward along +X, so it can only hit
        // the ring's inner face.
        Assert.True(Physics.Raycast(terrain.transform.position + Vector3.up * (top - 1f), Vector3.right, out hit, 100f));
        Assert.True(hit.collider is BoxCollider && hit.transform.IsChildOf(terrain.GeneratedRoot));
        // For 32 cells of 2 m the radius is 32 m, so the inner face is 30.08 m out.
        Assert.Equal(0.94f * 32f, hit.distance, 2);
        // Half a metre beyond the inner face, a downward ray lands on the ring's top.
        Assert.Equal(top, Down(hit.point + Vector3.right * 0.5f).point.y, 3);

        Transform old = terrain.GeneratedRoot;
        terrain.seed++;
        terrain.Generate();
        // Regenerating destroys the old root, which Unity's == then reports as null, and builds a
        // new one under the generator.
        Assert.True(old == null && terrain.GeneratedRoot.parent == terrain.transform);
        Assert.NotEqual(map, terrain.BuildHeightMap());
    }

    [Fact]
    public void MeteorFallsOnTerrainFarFromPlayerAndShakesTheCamera()
    {
        TerrainGenerator terrain = Terrain(Vector3.zero, 64);
        GameObject player = PlayerOn(terrain);
        // With breathing turned off, any change in eye height away from 1.6 comes from the impact
        // shake.
        player.GetComponent<HeadBob>().idleBreathing = false;
        player.SetActive(true);
        var sky = new GameObject("Meteors");
        // The object stays inactive while the shower's fields are set.
        sky.SetActive(false);
        var shower = sky.AddComponent<MeteorShower>();
        shower.terrain = terrain;
        shower.player = player.GetComponent<PlayerInteraction>();
        shower.firstDelay = 2f;
        sky.SetActive(true);

        Transform eye = player.GetComponentInChildren<Camera>().transform;
        Vector3 impact = Vector3.zero;
        float shake = 0f;
        // t advances by 1/60 per Host.Frame, so no rock may exist while t is below firstDelay.
        for (float t = 0f; t < 6f; t += 1f / 60f)
        {
            Host.Frame();
            MeshFilter[] rocks = sky.GetComponentsInChildren<MeshFilter>();
            if (t < shower.firstDelay) Assert.Empty(rocks);
            // Whenever exactly one rock exists its position is stored, so the value from its last
            // frame is kept as the impact point.
            if (rocks.Length == 1) impact = rocks[0].transform.position;
            shake = Mathf.Max(shake, Mathf.Abs(eye.localPosition.y - 1.6f));
        }

        RaycastHit ground = Down(impact);
        Assert.True(ground.transform.IsChildOf(terrain.GeneratedRoot));
        Assert.Equal(ground.point.y, impact.y, 3);
        Assert.True(Vector3.Distance(impact, player.transform.position) >= shower.minDistanceFromPlayer);
        Assert.True(shake > 0.01f, "camera shake " + shake);
    }

    [Fact]
    public void WalkingOnTerrainLeavesFootprintsButNotInsideTheBase()
    {
        TerrainGenerator terrain = Terrain(Vector3.zero, 32);
        GameObject player = PlayerOn(terrain);
        var footprints = player.AddComponent<Footprints>();
        footprints.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        footprints.blockTerrain = terrain;
        player.SetActive(true);
        // The half-second wait lets the player settle before walking starts.
        Host.Run(0.5f);

        Host.Press(Key.W);
        Host.Run(3f);
        Host.Release(Key.W);
        DecalProjector[] prints = Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None);
        Assert.NotEmpty(prints);
        // Every decal lies at the flat base height under the player.
        Assert.All(prints, p => Assert.Equal(terrain.groundHeight * terrain.stepHeight, p.transform.position.y, 3));

        player.GetComponent<PlayerInteraction>().SetInsideBase(true);
        Host.Press(Key.S);
        Host.Run(3f);
        Host.Release(Key.S);
        // Walking back while inside the base must add no decals.
        Assert.Equal(prints.Length, Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void LandingOnTerrainKicksUpDust()
    {
        TerrainGenerator terrain = Terrain(Vector3.zero, 32);
        // The player starts 3 m above the base, so it falls before landing.
        GameObject player = PlayerOn(terrain, 3f);
        player.AddComponent<BootDust>().terrain = terrain;
        player.SetActive(true);
        var controller = player.GetComponent<FirstPersonController>();
        ParticleSystem dust = player.GetComponentInChildren<ParticleSystem>();

        // The loop runs up to 300 frames, and the dust must stay empty for as long as the player
        // is airborne.
        for (int frame = 0; frame < 300 && !controller.IsGrounded; frame++)
        {
            Assert.Equal(0, dust.particleCount);
            Host.Frame();
        }
        Assert.True(controller.IsGrounded);
        Assert.True(dust.particleCount > 0);
    }
}
