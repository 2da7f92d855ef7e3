Shader "Courtyard/CourtyardFootprint" {}
