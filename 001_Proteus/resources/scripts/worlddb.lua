-- World database: what generation may place. Soil affinities are four "a,b" pairs
-- (wet,dry deep,thin limey,acidic mild,cold) and an optional commonness.

-- Herbs
local seaweed = dbHerb("seaweed")
seaweed.StemSprite = AnimInitData("herbs", 16, 0, 0, 1, false)
seaweed.ColorName = "veg_seaweed"
seaweed.HalfUnderground = true
seaweed:SetSpecficTerrainAffs("ocean")
seaweed:SetTreeAffs(1, 1)
AddItem(seaweed)

local grass = dbHerb("grass")
grass.StemSprite = AnimInitData("herbs", 16, 0, 1, 1, false)
grass.ColorName = "veg_herb"
grass:SetSoilAffs("1,1 1,1 1,1 1,1 2")
grass:SetTreeAffs(1, 0.5)
AddItem(grass)

local flower = dbHerb("flower")
flower.StemSprite = AnimInitData("herbs", 16, 0, 2, 1, false)
flower.ColorName = "veg_herb"
flower:SetSeasons("spring;summer")
flower:SetNectarBySeasons()
flower:SetSoilAffs("1,0.6 1,1 1,1 1,0.6 1")
flower:SetTreeAffs(1, 0.2)
AddItem(flower)

-- planted on graves only
local graveFlower = dbHerb("uniqueflower_grave")
graveFlower.StemSprite = AnimInitData("herbs", 16, 0, 2, 1, false)
graveFlower.ColorName = "veg_herb"
graveFlower.UseInScatterStep = false
graveFlower.NumOffspring = 0
graveFlower:SetTreeAffs(1, 1)
AddItem(graveFlower)

-- Trees
local function tree(name)
	local t = dbTree(name)
	t.FoliageSprites = AnimInitData("trees", 32, 0, 0, 2, false)
	t:AddFoliageColourOption("veg_leaf")
	t.PgTrunkInitData = PgTrunkInitData("trees.png", Vector2i(64, 0), Size(16, 64), 4, 1, 0.08, 1.5, 0.2, "veg_trunk")
	t.FoliageCount = 6
	t.FoliageCentreHeight = 1.5
	t.FoliageCentreHeightVariation = 0.3
	t.FoliageMinRad = 0.3
	t.FoliageMaxRad = 0.8
	t.FoliageHeightVariation = 0.5
	return t
end

local oak = tree("tree")
oak:SetSoilAffs("1,1 1,0.5 1,1 1,0.8 1")
AddItem(oak)

local giant = tree("giantTree")
giant.IsGiant = true
giant.FoliageScale = 2
giant.UseInScatterStep = false
AddItem(giant)

-- Buildings: what the interest nodes build (InterestNodeSystem) and the town signposts
local function building(name, special, colour)
	local b = dbBuilding(name)
	if special ~= nil then b:SetSpecial(special) end
	b.ColorName = colour
	AddItem(b)
	return b
end

local stone = "resources/models/stone.obj"
building("seasonGate", "SeasonGate", "built_Stone").Model = stone
building("circleStone", nil, "built_Stone").Model = stone
building("avenueStone", "SeasonGateClue", "built_Stone").Model = stone
building("cairn", nil, "built_Stone").Model = stone
building("house", "Home", "built_Stone").Model = stone
building("tower", "TownBlock", "built_Tower")
building("memorial", "Memorial", "built_Stone")
building("spiritStatue", "SpiritStatue", "built_Stone")
building("bonfire", "Bonfire", "built_Stone")
building("townSign", "Signpost", "built_Stone").Billboard = AnimInitData("sign", 32, 0, 0, 1, false)

-- Critter groups: class by full type name, count, seasons, where they live
local function critters(name, class, info, min, max, seasons)
	local cg = dbCritterGroup(name)
	cg.CritterClass = "Proteus.World." .. class
	cg.CritterSubInfo = info
	cg.SoundCueName = name
	cg:SetCount(min, max)
	cg:SetSeasons(seasons)
	cg:SetSoilAffs("1,1 1,1 1,1 1,1")
	AddItem(cg)
	return cg
end

critters("crab", "DrumCrab", "", 2, 4, "spring;summer;autumn;winter"):SetTerrains("beach")
critters("frog", "Frog", "A", 3, 6, "spring;summer")
critters("lovebird", "Lovebird", "", 2, 2, "spring")
critters("mayfly", "Mayfly", "", 3, 6, "spring;summer")
critters("flashbug", "FlashBug", "", 4, 8, "summer")
critters("cricket", "Cricket", "", 3, 6, "summer;autumn")
critters("quail", "Quail", "1", 2, 4, "summer;autumn")
local owl = critters("owl", "Owl", "", 1, 1, "autumn;winter")
owl.RequiresTree = true
owl:SetTreeAffinities("tree;giantTree")
critters("squirrel", "Squirrel", "1", 1, 2, "autumn").MaxInstances = 4
critters("tuneworm", "TuneWorm", "wormcritter2", 2, 3, "autumn")
critters("bat", "Bat", "", 3, 5, "winter")
critters("watson", "WatsonFox", "", 1, 1, "winter")
-- kept by houses only (no placement score: never placed at random)
critters("bee_hive", "Bee", "", 3, 5, "spring;summer;autumn").PlacementScore = 0
