Shader "Courtyard/LocalAvatarDitherFade" {}
