-- MiniMapper 3.0-classic
function MiniMapper_Square()
  Minimap:SetMaskTexture("Textures\\MinimapMask")
end
