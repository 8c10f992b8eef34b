using UnityEngine;

namespace AlleTra
{
	// Readable meshes are rounded by projecting every vertex onto their median radius, keeping
	// the mesh's topology and UVs. Unreadable meshes fall back to a UV sphere fitted to their bounds.
	internal sealed class SmoothGlobe
	{
		public readonly MeshFilter Filter;
		public readonly Mesh Original;
		public readonly Mesh Sphere;
		public SmoothGlobe(MeshFilter filter, Mesh original, Mesh sphere)
		{
			Filter = filter; Original = original; Sphere = sphere;
		}
		public void Set(bool apply)
		{
			// Swaps only when the filter currently shows the other mesh, so a mesh assigned by
			// other code is left in place.
			if (Filter != null && Filter.sharedMesh == (apply ? Original : Sphere))
				Filter.sharedMesh = apply ? Sphere : Original;
		}
		public static Mesh Create(Mesh source)
		{
			Mesh mesh = source.isReadable ? RoundExistingMesh(source) : CreateUvSphere(source.bounds);
			mesh.name = "Out of focus Smooth Globe";
			mesh.hideFlags = HideFlags.HideAndDontSave;
			return mesh;
		}
		private static Mesh RoundExistingMesh(Mesh source)
		{
			Vector3[] vertices = source.vertices;
			// Fewer than four vertices fall back to the fitted sphere.
			if (vertices.Length < 4) return CreateUvSphere(source.bounds);
			float[] radii = new float[vertices.Length];
			int i;
			for (i = 0; i < vertices.Length; i++) radii[i] = vertices[i].magnitude;
			System.Array.Sort(radii);
			// Takes the upper median: with five sorted radii this is index 2, and with four it is
			// also index 2.
			float radius = radii[radii.Length / 2];
			if (radius <= Mathf.Epsilon) return CreateUvSphere(source.bounds);
			Vector3[] normals = new Vector3[vertices.Length];
			int j;
			for (j = 0; j < vertices.Length; j++)
			{
				normals[j] = vertices[j].normalized;
				// A vertex at the origin has no direction, so it is pushed out along up.
				if (normals[j] == Vector3.zero) normals[j] = Vector3.up;
				vertices[j] = normals[j] * radius;
			}
			// Instantiate copies the source mesh, so triangles and UVs carry over and only
			// positions and normals are replaced.
			Mesh mesh = (Mesh)Object.Instantiate(source);
			mesh.vertices = vertices;
			mesh.normals = normals;
			mesh.RecalculateBounds();
			return mesh;
		}
		private static Mesh CreateUvSphere(Bounds bounds)
		{
			// 37 rings at 5 degree latitude steps from pole to pole and 73 columns at 5 degree
			// longitude steps give 2701 vertices; the last column repeats the first with u = 1 so
			// the texture wraps.
			const int levels = 37, columns = 73;
			// Radius is the mean of the three extents, centred on the bounds.
			float radius = (bounds.extents.x + bounds.extents.y + bounds.extents.z) / 3f;
			Vector3[] vertices = new Vector3[levels * columns];
			Vector3[] normals = new Vector3[vertices.Length];
			Vector2[] uv = new Vector2[vertices.Length];
			int[] triangles = new int[(levels - 1) * (columns - 1) * 6];
			int level, column;
			float v, latitude, longitude;
			float u;
			Vector3 outward;
			int index;
			for (level = 0; level < levels; level++)
			{
				v = level / (float)(levels - 1);
				latitude = (v - 0.5f) * Mathf.PI;
				for (column = 0; column < columns; column++)
				{
					u = column / (float)(columns - 1);
					longitude = u * (2f * Mathf.PI);
					outward = new Vector3(
						Mathf.Cos(latitude) * Mathf.Cos(longitude), Mathf.Sin(latitude),
						Mathf.Cos(latitude) * Mathf.Sin(longitude));
					index = level * columns + column;
					vertices[index] = bounds.center + outward * radius;
					normals[index] = outward;
					uv[index] = new Vector2(u, v);
				}
			}
			index = 0;
			int point;
			// Each grid cell becomes two triangles sharing the edge from point + columns to point
			// + 1; 36 by 72 cells give 15552 indices.
			for (level = 0; level < levels - 1; level++) for (column = 0; column < columns - 1; column++)
			{
				point = level * columns + column;
				triangles[index++] = point;
				triangles[index++] = point + columns;
				triangles[index++] = point + 1;
				triangles[index++] = point + 1;
				triangles[index++] = point + columns;
				triangles[index++] = point + columns + 1;
			}
			return new Mesh { vertices = vertices, normals = normals, uv = uv, triangles = triangles };
		}
	}
}
