#version 330 core
// AxisLines: position and colour at locations 0 and 1.
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aColor;

uniform mat4 view;
uniform mat4 proj;
uniform mat4 model;

out vec3 vColor;

void main()
{
    vColor = aColor;
    gl_Position = proj * view * model * vec4(aPosition, 1.0);
}
