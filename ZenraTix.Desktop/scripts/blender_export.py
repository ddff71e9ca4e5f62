"""
Builds a .blend scene from a ZenraTix take. BlenderExporter.ExportBundle runs it as
    blender --factory-startup --background --python blender_export.py -- --meta <json>
The JSON holds model_path, model_type, video_path ("" without a screen recording),
output_blend_path, fps, is_test_mode and keyframes ({frame, time, qx, qy, qz, qw, px, py, pz}).
The phone model is imported under one empty whose rotation and location carry the take, and the
phone's screen shows the recording, or a generated test pattern when there is none. Any error is
printed and ends Blender with a non-zero exit code, which ExportBundle reports.
"""
import argparse
import json
import sys
import traceback

import bpy


def read_meta():
    argv = sys.argv[sys.argv.index("--") + 1:] if "--" in sys.argv else []
    parser = argparse.ArgumentParser()
    parser.add_argument("--meta", required=True)
    with open(parser.parse_args(argv).meta, encoding="utf-8") as f:
        return json.load(f)


def clear_scene():
    for obj in list(bpy.data.objects):
        bpy.data.objects.remove(obj, do_unlink=True)


def import_phone(model_path):
    """Imports the glTF model and parents its top-level objects to one empty."""
    bpy.ops.import_scene.gltf(filepath=model_path)
    imported = list(bpy.context.selected_objects)
    rig = bpy.data.objects.new("ZenraTix_Phone", None)
    bpy.context.scene.collection.objects.link(rig)
    rig.rotation_mode = "QUATERNION"
    for obj in imported:
        if obj.parent is None:
            obj.parent = rig
    return rig, imported


def is_screen(obj):
    """The screen is picked by name as the desktop's GLB loader picks it."""
    names = [obj.name.lower()] + [slot.material.name.lower() for slot in obj.material_slots if slot.material]
    return (any("screen" in n or "display" in n for n in names)
            and not any("glass" in n for n in names))


def screen_material(video_path):
    material = bpy.data.materials.new("ZenraTix_Screen")
    material.use_nodes = True
    nodes = material.node_tree.nodes
    links = material.node_tree.links
    nodes.clear()
    texture = nodes.new("ShaderNodeTexImage")
    if video_path:
        image = bpy.data.images.load(video_path)
        image.source = "MOVIE"
        texture.image = image
        texture.image_user.frame_duration = image.frame_duration
        texture.image_user.frame_start = 1
        texture.image_user.use_auto_refresh = True
    else:
        # DEFAULT (TEST SCREEN VIDEO): a generated test pattern stands in for the recording.
        texture.image = bpy.data.images.new("ZenraTix_TestScreen", 1080, 2340)
        texture.image.generated_type = "COLOR_GRID"
    emission = nodes.new("ShaderNodeEmission")
    output = nodes.new("ShaderNodeOutputMaterial")
    links.new(texture.outputs["Color"], emission.inputs["Color"])
    links.new(emission.outputs["Emission"], output.inputs["Surface"])
    return material


def key_motion(rig, keyframes, fps):
    """The app's axes are WPF's (X right, Y up, Z toward the viewer); Blender's are Z up with -Y
    toward the front view, so (x, y, z) becomes (x, -z, y) for positions and quaternion axes."""
    frames = []
    for kf in keyframes:
        frame = round(kf["time"] * fps) + 1
        rig.rotation_quaternion = (kf["qw"], kf["qx"], -kf["qz"], kf["qy"])
        rig.location = (kf["px"], -kf["pz"], kf["py"])
        rig.keyframe_insert("rotation_quaternion", frame=frame)
        rig.keyframe_insert("location", frame=frame)
        frames.append(frame)
    return frames


def main():
    meta = read_meta()
    fps = int(meta["fps"])
    clear_scene()
    rig, imported = import_phone(meta["model_path"])
    material = screen_material(meta["video_path"])
    for obj in imported:
        if obj.type == "MESH" and is_screen(obj):
            obj.data.materials.clear()
            obj.data.materials.append(material)
    frames = key_motion(rig, meta["keyframes"], fps)

    scene = bpy.context.scene
    scene.render.fps = fps
    scene.frame_start = min(frames)
    scene.frame_end = max(frames)
    bpy.ops.wm.save_as_mainfile(filepath=meta["output_blend_path"])
    print("ZenraTix export saved: " + meta["output_blend_path"])


try:
    main()
except Exception:
    traceback.print_exc()
    sys.exit(1)
