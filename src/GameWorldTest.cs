/*
 * Unity component that builds a GameStage in Start and advances it every frame with
 * Time.deltaTime. It also has helpers that walk an object's hierarchy and give its meshes the
 * curved-world shader.
 */
using System.Collections.Generic;
using System.Linq;
using Test3d;
using UnityEngine;

public class GameWorldTest : MonoBehaviour {
	GameStage gameStage;
	// Use this for initialization
	void Start() {
		GameObject baseObj = GameObject.Find("Doodads");
		   // Update dereferences this field, so it must be built here; Unity runs Start before the
		   // first Update.
		   gameStage = new GameStage();
	}


	public void AssignShaderToObjects(GameObject zonePrefab) {
		List<GameObject> gameObjects = GetAllChildren(zonePrefab);
		foreach (GameObject child in gameObjects) {
		}
	}

	/// <summary>
	/// Depth-first walk, as in Card3d; parent itself is not included.
	/// </summary>
	public List<GameObject> GetAllChildren(GameObject parent) {
		List<GameObject> results = new List<GameObject>();
		foreach (Transform child in parent.transform) {
			results.Add(child.gameObject);
			List<GameObject> subResults = GetAllChildren(child.gameObject);
			results = results.Concat(subResults).ToList();
		}
		return results;
	}

	/// <summary>
	/// Takes a MeshRenderer and a SkinnedMeshRenderer from the object, or else from its first
	/// descendant that has one; when both exist, the skinned one's material wins. That material
	/// gets the default shader and a _Curvature of .002, then each direct child is handled the same
	/// way.
	/// </summary>
	public void AssignDefaultShader(GameObject gameObject) {
		MeshRenderer renderer = gameObject.GetComponent<MeshRenderer>();
		if(renderer == null) {
			renderer = gameObject.GetComponentInChildren<MeshRenderer>();
		}
		SkinnedMeshRenderer skinnedRenderer = gameObject.GetComponent<SkinnedMeshRenderer>();
		if (skinnedRenderer == null) {
			skinnedRenderer = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
		}

		Material mat = null;
		if (renderer != null) {
			mat = renderer.material;
		}

		if (skinnedRenderer != null) {
			mat = skinnedRenderer.material;
		}

		Shader shader = GetDefaultShader();

		if (mat != null) {
			mat.shader = shader;
			mat.SetFloat("_Curvature", .002f);
		}
		foreach (Transform child in gameObject.transform) {
			AssignDefaultShader(child.gameObject);
		}
	}

	public Shader GetDefaultShader() {
		// Looks the shader up by name first, then falls back to loading the asset at the same path
		// from a Resources folder.
		Shader shader = Shader.Find("Shaders/CurvedWorldAlpha");
		if(shader == null) {
			shader = Resources.Load<Shader>("Shaders/CurvedWorldAlpha");
		}
		return shader;
	}

	// Update is called once per frame
	void Update() {
		gameStage.Update(Time.deltaTime);
	}
}
