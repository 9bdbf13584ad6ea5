// Blank placeholder for missing art: draws nothing, so it hides nothing behind it.
shader_type spatial;

void fragment() {
	ALPHA = 0.0;
}
