#version 330 core
in vec3 vWorldPos;
in vec3 vNormal;
in vec3 vColor;
in vec2 vTexCoord;

uniform vec3 camPos;
uniform vec3 lightPos;
uniform vec4 lightColor;

uniform vec4 material_ambient;
uniform vec4 material_diffuse;
uniform vec4 material_specular;
uniform float material_shininess;

uniform bool hasDiffuseTexture;
uniform sampler2D diffuse0;
uniform bool hasSpecularTexture;
uniform sampler2D specular0;

out vec4 FragColor;

void main()
{
    vec4 base = hasDiffuseTexture ? texture(diffuse0, vTexCoord) : material_diffuse;
    base.rgb *= vColor;
    vec3 specularColor = material_specular.rgb;
    if (hasSpecularTexture)
        specularColor *= texture(specular0, vTexCoord).rgb;

    vec3 n = normalize(vNormal);
    vec3 l = normalize(lightPos - vWorldPos);
    vec3 v = normalize(camPos - vWorldPos);
    float diffuse = max(dot(n, l), 0.0);
    float specular = diffuse > 0.0 ? pow(max(dot(v, reflect(-l, n)), 0.0), material_shininess) : 0.0;

    vec3 color = material_ambient.rgb * base.rgb
               + diffuse * base.rgb * lightColor.rgb
               + specular * specularColor * lightColor.rgb;
    FragColor = vec4(color, base.a);
}
