#version 330 core
// Mesh.Vertex: position, normal, colour, texture coordinate at locations 0 to 3.
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec3 aColor;
layout(location = 3) in vec2 aTexCoord;

uniform mat4 view;
uniform mat4 proj;
uniform mat4 model;
uniform mat4 translation;
uniform mat4 rotation;
uniform mat4 scale;

out vec3 vWorldPos;
out vec3 vNormal;
out vec3 vColor;
out vec2 vTexCoord;

void main()
{
    mat4 world = model * translation * rotation * scale;
    vec4 worldPos = world * vec4(aPosition, 1.0);
    vWorldPos = worldPos.xyz;
    // The scale is uniform, so the rotation alone turns the normal.
    vNormal = mat3(model * rotation) * aNormal;
    vColor = aColor;
    vTexCoord = aTexCoord;
    gl_Position = proj * view * worldPos;
}
