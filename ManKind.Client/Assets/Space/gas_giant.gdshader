// Blank placeholder for missing art.
shader_type spatial;
