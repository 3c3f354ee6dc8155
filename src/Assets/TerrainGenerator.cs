/*
 * Builds a stepped, blocky terrain from a grid of integer column heights and places it under a
 * child root of the generator. BuildHeightMap turns the settings and seed into a width × length
 * grid of step counts. It layers noise hills, random craters, a flat base pad, an enclosing crater
 * wall and an optional pit in that order, so each later layer can override the earlier ones.
 * Generate cuts that grid into chunkSize squares, asks BuildChunk for one mesh per square, and
 * adds renderers, optional mesh colliders and a ring of box walls. Cells left at height 0 count as
 * absent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public sealed class TerrainGenerator : MonoBehaviour
{
    [Header("Размеры карты")]
    [Tooltip("Количество клеток по оси X.")]
    [Range(16, 256), InspectorName("Ширина в клетках")]
    public int width = 64;

    [Tooltip("Количество клеток по оси Z.")]
    [Range(16, 256), InspectorName("Длина в клетках")]
    public int length = 64;

    [Tooltip("Сторона участка в клетках. Один участок — один меш.")]
    [Range(8, 64), InspectorName("Размер чанка")]
    public int chunkSize = 16;

    [Tooltip("Размер блока по горизонтали в метрах.")]
    [Min(.25f), InspectorName("Ширина клетки (м)")]
    public float cellSize = 2;

    [Tooltip("Шаг высоты рельефа в метрах.")]
    [Min(.25f), InspectorName("Высота ступени (м)")]
    public float stepHeight = 1;

    [Tooltip("Одинаковое число и настройки дают одинаковый рельеф.")]
    [InspectorName("Число генерации")]
    public int seed = 2026;

    [Header("Рельеф")]
    [Tooltip("Высота основания и площадки базы в ступенях.")]
    [Range(1, 32), InspectorName("Высота основания")]
    public int groundHeight = 8;

    [Tooltip("Отклонение рельефа от основания в ступенях.")]
    [Range(0, 16), InspectorName("Высота холмов")]
    public int hillHeight = 5;

    [Tooltip("Масштаб шума в клетках. Больше значение — более широкие холмы.")]
    [Range(4, 100), InspectorName("Размер холмов")]
    public float noiseScale = 24;

    [Header("Маленькие кратеры")]
    [Tooltip("Количество случайных кратеров на карте.")]
    [Range(0, 40), InspectorName("Количество кратеров")]
    public int craterCount = 9;

    [Tooltip("X — минимальный радиус, Y — максимальный. Значения в клетках.")]
    [InspectorName("Радиус: минимум / максимум")]
    public Vector2 craterRadius = new Vector2(4, 10);

    [Tooltip("Глубина углублений в ступенях.")]
    [Range(0, 16), InspectorName("Глубина кратеров")]
    public int craterDepth = 5;

    [Tooltip("Высота обода маленьких кратеров в ступенях.")]
    [Range(0, 8), InspectorName("Высота обода")]
    public int rimHeight = 2;

    [Header("Отвесная яма")]
    [InspectorName("Добавить яму")]
    public bool createPit;

    [InspectorName("Центр ямы в клетках от центра карты")]
    public Vector2 pitCenter = new Vector2(16, 14);

    [Range(2, 12), InspectorName("Радиус ямы в клетках")]
    public float pitRadius = 3.5f;

    [Range(3, 12), InspectorName("Глубина ямы в ступенях")]
    public int pitDepth = 6;

    [Header("Площадка базы")]
    [Tooltip("Смещение от центра карты в клетках. X — вправо, Y — вдоль оси Z.")]
    [InspectorName("Смещение центра")]
    public Vector2 baseCenter = Vector2.zero;

    [Tooltip("Радиус ровной площадки в клетках. Ноль отключает площадку.")]
    [Range(0, 24), InspectorName("Радиус площадки")]
    public int baseRadius = 6;

    [Tooltip("Ширина плавного перехода от площадки к рельефу в клетках.")]
    [Range(1, 12), InspectorName("Ширина перехода")]
    public int baseBlend = 4;

    [Header("Границы большого кратера")]
    [Tooltip("Поднять сплошной вал вокруг игровой территории.")]
    [InspectorName("Окружить карту кратером")]
    public bool enclosingCrater = true;

    [Tooltip("Доля радиуса карты, где начинается вал. Меньше значение — шире склон.")]
    [Range(.45f, .85f), InspectorName("Начало подъёма")]
    public float boundaryStart = .72f;

    [Tooltip("Высота над основанием в ступенях.")]
    [Range(4, 48), InspectorName("Высота вала")]
    public int boundaryHeight = 18;

    [Tooltip("Кольцо коллайдеров на гребне, которое не даёт выйти за карту.")]
    [InspectorName("Невидимая граница")]
    public bool boundaryColliders = true;

    [Tooltip("Высота невидимой стенки над высшей точкой карты. Увеличить для сильных прыжков.")]
    [Range(10, 200), InspectorName("Запас высоты границы (м)")]
    public float boundaryHeadroom = 80;

    [Tooltip("Не создавать рельеф за внешним краем большого кратера. Работает при включённом большом кратере.")]
    [InspectorName("Обрезать карту за кратером")]
    public bool trimOutsideCrater = true;

    [Tooltip("Создать поверхность столкновений для игрока и предметов.")]
    [InspectorName("Коллайдеры рельефа")]
    public bool createColliders = true;

    [Tooltip("Общий материал всех чанков. Если пусто — создаётся серый материал.")]
    [Header("Отображение и столкновения"), InspectorName("Материал поверхности")]
    public Material terrainMaterial;

    /// <summary>
    /// Serialized but hidden so the reference survives saving and reloading, letting the next
    /// Generate find and delete the previous output.
    /// </summary>
    [SerializeField, HideInInspector] Transform generatedRoot;

    /// <summary>
    /// The level of the flat ring around the pit, from which pitDepth is measured down; keeping it
    /// at least pitDepth + 1 keeps the floor at one step or more. With defaults, max(8, 7) = 8 and
    /// the floor sits at 8 − 6 = 2.
    /// </summary>
    public int PitRimHeight => Mathf.Max(groundHeight, pitDepth + 1);

    /// <summary>
    /// Requires the pit plus a five-cell margin (its blend zone) to fit inside the map, stay clear
    /// of the base pad and its blend, and, with the enclosing crater on, stay inside the start of
    /// the wall slope. With defaults the margin is 8.5. The map test passes (24.5 &lt; 32, 22.5
    /// &lt; 32) and the base test passes (21.3 &gt; 18.5). The far corner (0.77, 0.70) has length
    /// about 1.04, above 0.72, so the method returns false.
    /// </summary>
    public bool CanPlacePit()
    {
        float margin = pitRadius + 5;
        if (Mathf.Abs(pitCenter.x) + margin >= width * .5f || Mathf.Abs(pitCenter.y) + margin >= length * .5f)
            return false;
        if (baseRadius > 0 && Vector2.Distance(baseCenter, pitCenter) <= baseRadius + baseBlend + margin)
            return false;
        if (!enclosingCrater)
            return true;
        Vector2 border = new Vector2((Mathf.Abs(pitCenter.x) + margin) / (width * .5f), (Mathf.Abs(pitCenter.y) + margin) / (length * .5f));
        return border.magnitude < boundaryStart;
    }

    public Transform GeneratedRoot { get => generatedRoot; set => generatedRoot = value; }

    /// <summary>
    /// Applies the same ranges the inspector attributes show, so values set from scripts or
    /// serialized data are clamped too. craterRadius.y is kept at least x so the pair stays a valid
    /// min/max, and the base centre stays within half the map on each axis.
    /// </summary>
    public void ValidateSettings()
    {
        width = Mathf.Clamp(width, 16, 256);
        length = Mathf.Clamp(length, 16, 256);
        chunkSize = Mathf.Clamp(chunkSize, 8, 64);
        cellSize = Mathf.Max(.25f, cellSize);
        stepHeight = Mathf.Max(.25f, stepHeight);
        groundHeight = Mathf.Clamp(groundHeight, 1, 32);
        hillHeight = Mathf.Clamp(hillHeight, 0, 16);
        noiseScale = Mathf.Clamp(noiseScale, 4, 100);
        craterCount = Mathf.Clamp(craterCount, 0, 40);
        craterRadius.x = Mathf.Clamp(craterRadius.x, 1, 64);
        craterRadius.y = Mathf.Clamp(craterRadius.y, craterRadius.x, 64);
        craterDepth = Mathf.Clamp(craterDepth, 0, 16);
        pitRadius = Mathf.Clamp(pitRadius, 2, 12);
        pitDepth = Mathf.Clamp(pitDepth, 3, 12);
        rimHeight = Mathf.Clamp(rimHeight, 0, 8);
        baseRadius = Mathf.Clamp(baseRadius, 0, 24);
        baseBlend = Mathf.Clamp(baseBlend, 1, 12);
        baseCenter.x = Mathf.Clamp(baseCenter.x, -width / 2f, width / 2f);
        baseCenter.y = Mathf.Clamp(baseCenter.y, -length / 2f, length / 2f);
        boundaryStart = Mathf.Clamp(boundaryStart, .45f, .85f);
        boundaryHeight = Mathf.Clamp(boundaryHeight, 4, 48);
        boundaryHeadroom = Mathf.Clamp(boundaryHeadroom, 10, 200);
    }

    void OnValidate() => ValidateSettings();

    [ContextMenu("Сгенерировать ландшафт")]
    public void Generate()
    {
        // Прежний результат удаляется сразу, чтобы генерация работала и из инспектора.
        if (generatedRoot)
            DestroyImmediate(generatedRoot.gameObject);
        // Heights are built once for the whole map so each chunk can read its neighbours' columns
        // across chunk edges.
        int[,] heights = BuildHeightMap();
        generatedRoot = new GameObject("GeneratedRoot").transform;
        generatedRoot.SetParent(transform, false);
        // Without an assigned material, each call creates a new gray Lit material shared by all
        // chunks of that run.
        Material material = terrainMaterial ? terrainMaterial : new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = Color.gray };
        // Карта центрирована на объекте генератора.
        Vector3 corner = new Vector3(-width * cellSize * .5f, 0, -length * cellSize * .5f);
        // Chunks step by chunkSize; the last row and column may be narrower because BuildChunk
        // clamps to the map size. Chunk vertices are local, so each chunk object is offset by its
        // first cell.
        for (int z = 0; z < length; z += chunkSize)
        for (int x = 0; x < width; x += chunkSize)
        {
            Mesh mesh = BuildChunk(heights, x, z);
            // Null means every cell of this chunk was trimmed, so no object is created.
            if (mesh == null)
                continue;
            GameObject chunk = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            chunk.transform.SetParent(generatedRoot, false);
            chunk.transform.localPosition = corner + new Vector3(x * cellSize, 0, z * cellSize);
            chunk.GetComponent<MeshFilter>().sharedMesh = mesh;
            chunk.GetComponent<MeshRenderer>().sharedMaterial = material;
            if (createColliders)
                chunk.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        if (!enclosingCrater || !boundaryColliders)
            return;
        // Кольцо стенок снаружи гребня вала (полная высота на .94 радиуса), внахлёст без щелей:
        // от земли до запаса над высшей точкой.
        int highest = 0;
        foreach (int height in heights)
            highest = Mathf.Max(highest, height);
        // Walls reach from y = 0 to the highest column top plus headroom; with defaults the crater
        // wall peaks near 8 + 18 + 3 = 29 steps, giving about 29 + 80 = 109 m.
        float wallHeight = highest * stepHeight + boundaryHeadroom;
        const int segments = 48;
        for (int i = 0; i < segments; i++)
        {
            // Consecutive points on the crest ellipse; 48 straight chords approximate it.
            Vector3 from = Crest(i * Mathf.PI * 2 / segments), to = Crest((i + 1) * Mathf.PI * 2 / segments);
            BoxCollider wall = new GameObject("Граница", typeof(BoxCollider)).GetComponent<BoxCollider>();
            wall.transform.SetParent(generatedRoot, false);
            wall.transform.localPosition = (from + to) * .5f;
            wall.transform.localRotation = Quaternion.LookRotation(to - from);
            // LookRotation aligns local z with the chord, and the extra cell of length makes
            // neighbouring boxes overlap at the joints. At angle 0 the chord runs toward +x, where
            // local −x points to +z, away from the centre, so the half-cell offset puts each box
            // just outside the crest.
            wall.size = new Vector3(cellSize, wallHeight, Vector3.Distance(from, to) + cellSize);
            wall.center = new Vector3(-cellSize * .5f, wallHeight * .5f, 0);
        }
    }

    /// <summary>
    /// cellSize × 0.47 equals the half map size times 0.94, the normalized radius where the wall
    /// reaches full height; angle 0 points along +z.
    /// </summary>
    Vector3 Crest(float angle) => new Vector3(Mathf.Sin(angle) * width, 0, Mathf.Cos(angle) * length) * (cellSize * .47f);

    public int[,] BuildHeightMap()
    {
        // Runs first so heights never use out-of-range settings, even when this is called without
        // OnValidate.
        ValidateSettings();
        // Noise offsets are drawn before any crater data, so a given seed keeps the same hills
        // when crater settings change; each crater then takes three draws in x, z, radius order.
        System.Random rng = new System.Random(seed);
        float offsetX = (float)rng.NextDouble() * 10000;
        float offsetZ = (float)rng.NextDouble() * 10000;
        Vector3[] craters = new Vector3[craterCount];
        for (int i = 0; i < craters.Length; i++)
            craters[i] = new Vector3((float)rng.NextDouble() * width, (float)rng.NextDouble() * length, Mathf.Lerp(craterRadius.x, craterRadius.y, (float)rng.NextDouble()));
        int[,] map = new int[width, length];
        bool canPit = createPit && CanPlacePit();
        // Converts the offset-from-centre setting into cell coordinates.
        Vector2 baseMapCenter = new Vector2(width * .5f, length * .5f) + baseCenter;
        for (int z = 0; z < length; z++)
        for (int x = 0; x < width; x++)
        {
            // Trimmed cells stay 0, which BuildChunk skips and uses as ground level for neighbour
            // walls.
            if (!IncludesCell(x, z))
                continue;
            // Perlin output is remapped to about −1..1, so hills rise and fall by up to about
            // hillHeight steps around groundHeight.
            float height = groundHeight + ((Mathf.PerlinNoise(offsetX + x / noiseScale, offsetZ + z / noiseScale) * 2 - 1) * hillHeight);
            foreach (Vector3 crater in craters)
            {
                // Distance from the cell centre measured in crater radii.
                float d = Vector2.Distance(new Vector2(x + .5f, z + .5f), new Vector2(crater.x, crater.y)) / crater.z;
                // The bowl is craterDepth deep at the centre and zero at the edge; for example, d
                // = 0.5 lowers the cell by 5 × 0.75 = 3.75 steps at default depth.
                if (d < 1)
                    height -= craterDepth * (1 - d * d);
                // A half sine over d 0.8–1.3 peaks at rimHeight when d = 1.05; between 0.8 and 1
                // it overlaps the shallow edge of the bowl.
                if (d > .8f && d < 1.3f)
                    height += rimHeight * Mathf.Sin((d - .8f) / .5f * Mathf.PI);
            }
            if (baseRadius > 0)
            {
                float d = Vector2.Distance(new Vector2(x + .5f, z + .5f), baseMapCenter);
                // Weight 0 within baseRadius gives exactly groundHeight, rising smoothly to full
                // terrain at baseRadius + baseBlend; with defaults the pad is flat out to 6 cells
                // and blends in by 10.
                float blend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(baseRadius, baseRadius + baseBlend, d));
                height = Mathf.Lerp(groundHeight, height, blend);
            }
            if (enclosingCrater)
            {
                // Normalized so the map edge is ±1 on each axis, making the radius an ellipse
                // fitted to the map.
                float nx = (x + .5f - width * .5f) / (width * .5f);
                float nz = (z + .5f - length * .5f) / (length * .5f);
                float radius = Mathf.Sqrt(nx * nx + nz * nz);
                float boundary = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(boundaryStart, .94f, radius));
                float edgeJitter = Mathf.PerlinNoise(offsetX + x / 8f, offsetZ + z / 8f) * 3;
                // Max lets the wall only raise terrain. Its target is 1 up to boundaryStart and
                // reaches full height plus up to about 3 steps of noise at 0.94, so cells beyond
                // that, corners included, sit at full wall height.
                height = Mathf.Max(height, Mathf.Lerp(1, groundHeight + boundaryHeight + edgeJitter, boundary));
            }
            // Applied last so the pit cuts through hills, craters and wall. Inside pitRadius is a
            // flat floor; from pitRadius to pitRadius + 2 the weight is 0, giving a flat ring at
            // PitRimHeight; by pitRadius + 5 it blends back into the terrain.
            if (canPit)
            {
                float d = Vector2.Distance(new Vector2(x + .5f - width * .5f, z + .5f - length * .5f), pitCenter);
                if (d < pitRadius)
                    height = PitRimHeight - pitDepth;
                else if (d < pitRadius + 5)
                    height = Mathf.Lerp(PitRimHeight, height, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(pitRadius + 2, pitRadius + 5, d)));
            }
            // Every included cell becomes at least one step tall, reserving 0 for trimmed cells.
            map[x, z] = Mathf.Max(1, Mathf.RoundToInt(height));
        }
        return map;
    }

    /// <summary>
    /// Measures from the cell edge nearest the centre, so a cell stays if any part of it touches
    /// the ellipse inscribed in the map. For width and length 64, cell 0 gives 31/32 ≈ 0.97 on its
    /// axis. Corner cell (0, 0) sums to about 1.88 and is dropped, while (0, 32) gives about 0.94
    /// and is kept.
    /// </summary>
    public bool IncludesCell(int x, int z)
    {
        if (!enclosingCrater || !trimOutsideCrater)
            return true;
        float nx = Mathf.Max(0, Mathf.Abs(x + .5f - width * .5f) - .5f) / (width * .5f);
        float nz = Mathf.Max(0, Mathf.Abs(z + .5f - length * .5f) - .5f) / (length * .5f);
        return nx * nx + nz * nz <= 1;
    }

    /// <summary>
    /// Gives each column a top face and side faces only where a neighbour is lower. Neighbours are
    /// read from the full map, so a seam wall comes only from the higher side and equal heights
    /// leave no face.
    /// </summary>
    public Mesh BuildChunk(int[,] heights, int startX, int startZ)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        List<Vector2> uvs = new List<Vector2>();

        // Each quad gets four unshared vertices so RecalculateNormals produces flat, hard-edged
        // faces. uvHeight sets v to the wall's step count so the texture repeats once per step.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uvHeight)
        {
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            uvs.Add(Vector2.zero); uvs.Add(Vector2.right); uvs.Add(new Vector2(1, uvHeight)); uvs.Add(new Vector2(0, uvHeight));
        }

        int endX = Mathf.Min(startX + chunkSize, width);
        int endZ = Mathf.Min(startZ + chunkSize, length);
        for (int z = startZ; z < endZ; z++)
        for (int x = startX; x < endX; x++)
        {
            int height = heights[x, z];
            if (height <= 0)
                continue;
            float x0 = (x - startX) * cellSize, x1 = x0 + cellSize;
            float z0 = (z - startZ) * cellSize, z1 = z0 + cellSize;
            float y = height * stepHeight;
            Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0), 1);

            // Neighbours outside the map count as 0, so outer walls drop to y = 0.
            int west = x > 0 ? heights[x - 1, z] : 0;
            if (height > west)
                Quad(new Vector3(x0, west * stepHeight, z0), new Vector3(x0, west * stepHeight, z1), new Vector3(x0, y, z1), new Vector3(x0, y, z0), height - west);
            int east = x + 1 < width ? heights[x + 1, z] : 0;
            if (height > east)
                Quad(new Vector3(x1, east * stepHeight, z1), new Vector3(x1, east * stepHeight, z0), new Vector3(x1, y, z0), new Vector3(x1, y, z1), height - east);
            int south = z > 0 ? heights[x, z - 1] : 0;
            if (height > south)
                Quad(new Vector3(x1, south * stepHeight, z0), new Vector3(x0, south * stepHeight, z0), new Vector3(x0, y, z0), new Vector3(x1, y, z0), height - south);
            int north = z + 1 < length ? heights[x, z + 1] : 0;
            if (height > north)
                Quad(new Vector3(x0, north * stepHeight, z1), new Vector3(x1, north * stepHeight, z1), new Vector3(x1, y, z1), new Vector3(x0, y, z1), height - north);
        }

        if (vertices.Count == 0)
            return null;
        // A 64 × 64 chunk with a top and four sides per cell can reach 4096 × 5 × 4 = 81,920
        // vertices, more than the 65,535 that 16-bit indices address, hence the switch.
        Mesh mesh = new Mesh { name = $"Участок_{startX}_{startZ}", indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetUVs(0, uvs);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
