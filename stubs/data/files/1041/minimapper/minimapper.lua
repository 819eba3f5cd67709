-- MiniMapper 3.0
function MiniMapper_Square()
  Minimap:SetMaskTexture("Interface\\ChatFrame\\ChatFrameBackground")
end
