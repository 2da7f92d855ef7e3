Shader "Courtyard/CourtyardRainSplash" {}
