using System;
using KydlCore.Common;
using KydlCore.Ui;
using SuperSoundSliderThingPlus.Ui;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Unity
{
	// The Unity side of the camera viewer's preview. UI holds the model view and the view math; this picks the layer and builds the rig.
	//
	// The preview gets its own unnamed layer, so that what is parented under its rig stays apart from what the game puts on its named layers.
	internal static class ViewerScene
	{
		// The layers searched for one without a name, highest first.
		private const int FirstLayer = 31;
		private const int LastLayer = 24;

		internal static IModelScene Make(Func<string, GameObject> makeModel, ViewerSettings settings)
		{
			int layer = PickLayer();
			Camera main = Camera.main;
			// Tests the layer's bit in the culling mask; layer 31 is bit 1 << 31.
			bool sees = main != null && (main.cullingMask & (1 << layer)) != 0;
			ModLog.Verbose("ViewerScene: layer " + layer + " ('" + LayerMask.LayerToName(layer) + "'), main camera " + (main != null
				? "'" + main.name + "' far clip " + main.farClipPlane.ToString("0") + " m, sees the layer " + sees + ", rendering path " + main.actualRenderingPath
				: "none") + " (the rig stands " + Vector3.Distance(main != null ? main.transform.position : Vector3.zero, ModelViewerRig.Park).ToString("0") + " m away)");

			// The rig hands the objects it makes to UiKit.Track.
			return new ModelViewerRig(makeModel, layer, settings, UiKit.Track, s => ModLog.Verbose(s), "SuperSoundSliderThingPlus_ViewerRig");
		}

		private static int PickLayer()
		{
			// Walks from 31 down to 24 and takes the first layer with an empty name.
			for (int layer = FirstLayer; layer >= LastLayer; layer--)
			{
				if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
			}
			// Every layer in the range is named, so the preview shares layer 31 with whatever the
			// game puts there.
			ModLog.Warn("ViewerScene: layers " + LastLayer + ".." + FirstLayer + " all have names in the game - using " + FirstLayer + " ('" + LayerMask.LayerToName(FirstLayer) +
				"'); the view may show other objects");
			return FirstLayer;
		}
	}
}
