// Blank placeholder for missing art: a black sky.
shader_type sky;
