-- Title screen sound: an element for each cue the title plays, all silent placeholders.
local loops = { "day", "dawndusk", "night", "frozen", "overlay", "overisle", "water tune" }
for n = 1, 7 do
	loops[#loops + 1] = "letterPad" .. n
end
for i, name in ipairs(loops) do
	MakeLoopingElementQuick(name, "silent", 255, 1, 1)
end
for i, name in ipairs({ "start", "letterEvent", "crystal", "pilgrim", "twinkle" }) do
	MakeOneShotElement(name, "silent", 1)
end
