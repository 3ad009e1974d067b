-- World sound: an element for each cue the world plays, all silent placeholders.
local loops = {
	"background", "background B", "background sfx", "trees", "blossom", "moving", "path", "snow",
	"rain sfx", "rain drops", "water sfx", "terrain_ocean", "in clouds", "city", "melancholy2",
	"sun_blind", "sun_angry", "aurora", "aurora_lookup", "avenue_proximity", "stones loop 2",
	"magic_layer1", "magic_layer2", "portal_proximity", "spirit_pad_drone", "spirit_pad_swell",
	"ghostdusttrail",
	-- critter groups (worlddb.lua)
	"crab", "frog", "lovebird", "mayfly", "flashbug", "cricket", "quail", "owl", "squirrel",
	"tuneworm", "bat", "watson", "bee_hive", "bee_mellow", "bee_mad",
}
for i, name in ipairs(loops) do
	MakeLoopingElementQuick(name, "silent", 255, 1, 1)
end

local shots = {
	"stone pass", "starpulse 1", "starpulse 2", "blossom_land", "arpspirit", "open eyes",
	"spirit_chase", "spirit_chimes", "spirit_magic", "guide_appear", "ghostdustball",
	"ghostdustball away", "birdworm_up", "birdworm_level", "birdworm_down",
	"portal_build1", "portal_build2", "portal_exit", "winter flight 1", "winter flight 2",
}
for i, name in ipairs(shots) do
	MakeOneShotElement(name, "silent", 1)
end
