Shader "Courtyard/CourtyardRain" {}
