// Blank placeholder for missing art: an unlit white star.
shader_type spatial;
render_mode unshaded;
