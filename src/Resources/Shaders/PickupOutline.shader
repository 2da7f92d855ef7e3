Shader "Courtyard/PickupOutline" {}
