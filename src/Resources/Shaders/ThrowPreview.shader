Shader "Courtyard/ThrowPreview" {}
